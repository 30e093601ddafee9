/*
 * Declares the COM-visible contract that KFdRpcap implements: setting the server address, logging
 * in, and calls that take loosely typed object arguments and return int codes or out values.
 */
using System;
using System.Runtime.InteropServices;


namespace KFdRpcapBD
{
	[ComVisible(true)]
    [Guid("501175D1-600C-434A-AD47-D9616335371A")]
	public interface IKFdRpcap
	{			
		/// <summary>
		/// Must run before the other members, because the implementation builds its channel here.
		/// </summary>
		void Set_Appserver(string host, string port);

		int ProgramLogin(object p_data_in,
						 out object p_data_out,
						 out string p_txtError);

		int Generic(object pDataIN,
					out  object pDataOUT);

		DateTime BuscarFechaServidor();

		void ActualizarSalidas(string pStCodProg);

		void BuscarPathProgramaArreglo(object pArrPrograma, 
									   string pStParams, 
									   string pStTipUsua, 
									   string pStCodUsua,
									   out object pDataOUT);

		int GenerarRMT(object pDataIN);

		
		void AsignaEmpresa(object pDataIN);


		int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

		
	} // IKFdRpcap
}
