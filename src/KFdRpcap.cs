/*
 * Exposes a COM class that forwards each call to a WCF channel. On the way it turns COM inputs
 * such as DBNull or single values into object arrays, and it turns failures into COMException.
 * Set_Appserver must run first, because it builds the channel and stores the host and port.
 * ProgramLogin stores its input so the login can be replayed later. On a CommunicationException,
 * and in some methods also on a TimeoutException, InicializaServer rebuilds the channel from the
 * stored address and repeats the login, and then the call is retried once. Other methods report
 * those failures at once, mostly with the fixed Message text, and Dispose closes or aborts the
 * channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;
using KFdRpcapBD.ServiceReference;
using Midas;

namespace KFdRpcapBD
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ProgId("KFdRpcapBD.KFdRpcap")]
	[Guid ("4AE506C9-2C25-4C4A-A943-A03C7E5CCB59")]
	[ComVisible(true)]
	public class KFdRpcap: IKFdRpcap, IAppServer, IDisposable
	{
		/// <summary>
		/// Null until Set_Appserver runs. A call made before that dereferences null, and the
		/// general catch reports the resulting NullReferenceException as a COMException.
		/// </summary>
		IKFdRpcapWCF com;
		/// <summary>
		/// Input of the most recent ProgramLogin call, which InicializaServer replays. It stays
		/// null until a login has been attempted.
		/// </summary>
		object g_data_in = null;
		/// <summary>
		/// Receive the output and error text of a replayed login. g_txtError becomes the
		/// COMException message when that login returns 1.
		/// </summary>
		object g_data_out = null;
		string g_txtError = null;
		/// <summary>
		/// Saved by Set_Appserver so that InicializaServer can rebuild the channel to the same
		/// address.
		/// </summary>
		string g_host;
		string g_port;
		/// <summary>
		/// Appended right after the exception type name. There is no separator in the AS_ methods
		/// and Generic, and two spaces in the later methods, so callers get the type name followed
		/// directly by this sentence.
		/// </summary>
		string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
						
		/// <summary>
		/// Creates no channel, so Set_Appserver has to be called before any other member.
		/// </summary>
		public KFdRpcap()
		{

		}

		/// <summary>
		/// Rebuilds the channel from the stored address values and replays the last login.
		/// ProgramLogin also returns 1 on a communication or timeout failure, so a failed relogin
		/// raises here and the retry does not run.
		/// </summary>
		private void InicializaServer()
		{
			Set_Appserver(this.g_host, this.g_port);
			if (this.ProgramLogin(this.g_data_in, out g_data_out, out g_txtError) == 1)
			{
				throw new COMException(g_txtError);
			}
		}

		/// <summary>
		/// Keeps both values so InicializaServer can rebuild the same channel later. The old
		/// channel is aborted before it is replaced.
		/// </summary>
		public void Set_Appserver(string host, string port)
		{
			this.g_host = host;
			this.g_port = port;
			(com as IClientChannel)?.Abort();
			com = new ServiceWrapper<IKFdRpcapWCF>(host, port).Channel;
		}

		/// <summary>
		/// Retries once after reconnecting, on both communication and timeout failures. The retry
		/// runs inside the catch, so an exception thrown by it leaves the method as thrown, without
		/// the COMException wrapping.
		/// </summary>
		public object AS_ApplyUpdates(string ProviderName,
									  object Delta,
									  int MaxErrors,
									  out int ErrorCount,
									  ref object OwnerData)
		{
			object result;
			// FaultException derives from CommunicationException, so its catch has to stay first.
			// If it moved below, server faults would trigger a reconnect and retry instead of
			// being reported.
			try
			{
				result = com.AS_ApplyUpdates(ProviderName, Delta , MaxErrors, out ErrorCount, ref OwnerData);
				// A null result is returned as DBNull.Value, which a COM caller receives as a null
				// variant.
				return result == null ? DBNull.Value : result;
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message); 
			}
			catch (CommunicationException)
			{
				this.InicializaServer();
				result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
				return result == null ? DBNull.Value : result;
			}
			catch (TimeoutException)
			{
				this.InicializaServer();
				result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
				return result == null ? DBNull.Value : result;
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message); 
            }
		}

		public object AS_GetRecords(string ProviderName,
									int Count, 
									out int RecsOut, 
									int Options, 
									string CommandText, 
									ref object Params, 
									ref object OwnerData)
		{
			// Normalizes the COM inputs before the call: a null CommandText becomes an empty
			// string, and Params always ends up as an array.
			if (CommandText == null)
				CommandText = "";

			if (Params is DBNull)
				Params = "";

			object[] aParam;
			// An array is passed on as is and anything else is wrapped. For example, DBNull
			// becomes the one-element array [""] and a single value 5 becomes [5].
			if (Params is object[])
				aParam = (object[])Params;
			else
			{
				aParam = new object[1];
				aParam[0] = Params;
			}


			object result;
			try
			{
                // aParam is passed by ref, but whatever the server writes into it is not copied
                // back to Params.
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, 
                    Options, CommandText, ref aParam, ref OwnerData);
                // Params is reset to an empty string after each successful call, so the caller
                // never gets its parameter values back.
                Params = "";
				return result;
			}
			catch (FaultException ex)
			{
                throw new COMException(ex.Message); 
			}
			catch (CommunicationException)
			{
                this.InicializaServer();
				result = com.AS_GetRecords(ProviderName, Count, out RecsOut, 
                    Options, CommandText, ref aParam, ref OwnerData);
                Params = "";
				return result;
			}
			catch (TimeoutException)
			{
                this.InicializaServer();
				result = com.AS_GetRecords(ProviderName, Count, out RecsOut, 
                    Options, CommandText, ref aParam, ref OwnerData);
                Params = "";
				return result;
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message); 
            }
		}

		/// <summary>
		/// Data must be DBNull or an object array. A scalar throws InvalidCastException before the
		/// try block, so that exception reaches the caller unconverted.
		/// </summary>
		public object AS_DataRequest(string ProviderName,
									 object Data)
		{

			object[] aData;
			if (!(Data is DBNull))
				aData = (object[])Data;
			else
			{
				aData = new object[1];
				aData[0] = "";
			}

			// Only a CommunicationException triggers the reconnect and retry here, while a timeout
			// is reported at once with Message. AS_GetProviderNames, AS_GetParams and
			// AS_RowRequest follow the same rule.
			try
			{
				return com.AS_DataRequest(ProviderName, aData);
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException)
			{
				this.InicializaServer();
				return com.AS_DataRequest(ProviderName, aData);
			}
			catch (TimeoutException timeout)
			{
                throw new COMException(timeout.GetType().FullName + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message); 
            }

		}

		public object AS_GetProviderNames()
		{

			try
			{
				return com.AS_GetProviderNames();
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException)
			{
				this.InicializaServer();
				return com.AS_GetProviderNames();
			}
			catch (TimeoutException timeout)
			{
                throw new COMException(timeout.GetType().FullName + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message); 
            }
		}

		public object AS_GetParams(string ProviderName, ref object OwnerData)
		{
			try
			{
				return com.AS_GetParams(ProviderName, ref OwnerData);
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException)
			{
				this.InicializaServer();
				return com.AS_GetParams(ProviderName, ref OwnerData);
			}
			catch (TimeoutException timeout)
			{
				throw new COMException(timeout.GetType().FullName + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message); 
            }
		}

		public object AS_RowRequest(string ProviderName, 
									object Row, 
									int RequestType,
									ref object OwnerData)
		{
			try
			{
				return com.AS_RowRequest(ProviderName, Row, RequestType, 
                                         ref OwnerData);
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException)
			{
				this.InicializaServer();
				return com.AS_RowRequest(ProviderName, Row, RequestType, 
                                         ref OwnerData);
			}
			catch (TimeoutException timeout)
			{
                throw new COMException(timeout.GetType().FullName + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message); 
            }
		}

		/// <summary>
		/// Never retries: a communication failure is rethrown as a COMException with its own
		/// message, and a timeout with the type name and Message.
		/// </summary>
		public void AS_Execute(string ProviderName, 
							   string CommandText, 
							   ref object Params, 
							   ref object OwnerData)
		{
			try
			{
				com.AS_Execute(ProviderName, CommandText, ref Params, 
                               ref OwnerData);
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException x)
			{
				throw new COMException(x.Message);
			}
			catch (TimeoutException timeout)
			{
                throw new COMException(timeout.GetType().FullName + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message); 
            }
		}

		/// <summary>
		/// Returns the server's login code, or 1 with the exception text in p_txtError when the
		/// channel fails. Callers and InicializaServer treat 1 as failure.
		/// </summary>
		public int ProgramLogin(object p_data_in, 
								out  object p_data_out, 
								out   string p_txtError)
		{
			try
			{
				// Stored before the cast and the call, so even an input whose login fails becomes
				// what InicializaServer replays.
				g_data_in = p_data_in;
				// A non-array input throws InvalidCastException inside the try. The last catch
				// turns it into a COMException carrying only the message, without the type name
				// used elsewhere.
				object[] parData = (object[])p_data_in;
				int intReturn = com.ProgramLogin(parData, out object[] aDataOut, out p_txtError);
				p_data_out = aDataOut;
				return intReturn;
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException x)
			{
				// On a transport failure this returns 1 (failure) instead of throwing, so
				// InicializaServer reports it with the exception text.
				p_data_out = 0;
				p_txtError = x.Message;
				return 1;
			}
			catch (TimeoutException timeout)
			{
				p_data_out = 0;
				p_txtError = timeout.Message;
				return 1;
			}
            catch (Exception exception)
            {
                throw new COMException(exception.Message); 
            }

		}

		/// <summary>
		/// DBNull input is sent as [""]. Any other input must be an object array, otherwise the
		/// cast, which sits outside the try, throws InvalidCastException. There is no retry:
		/// communication and timeout failures both become the type name plus Message.
		/// </summary>
		public int Generic(object pDataIN, out object pDataOUT)
		{
			object[] parData;
			if (pDataIN is DBNull)
			{
				parData = new object[1];
				parData[0] = "";
			}
			else
				parData = (object[])pDataIN;

			try
			{
				int intReturn = com.Generic(parData, out object[] aDataOut);
				pDataOUT = aDataOut;
				return intReturn;
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException x)
			{
				throw new COMException(x.GetType().FullName + Message); 
			}
			catch (TimeoutException timeout)
			{
				throw new COMException(timeout.GetType().FullName + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message); 
            }

		}


		/// <summary>
		/// This method and the ones that follow, up to AsignaEmpresa, do not retry. Communication
		/// and timeout failures become a COMException with the type name, two spaces and Message.
		/// </summary>
		public DateTime BuscarFechaServidor()
		{
			try
			{
				return this.com.BuscarFechaServidor();
			}
			catch(FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException x)
			{
				throw new COMException(x.GetType().FullName + "  " +  Message); 
			}
			catch (TimeoutException timeout)
			{
				throw new COMException(timeout.GetType().FullName + "  " + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message); 
            }
		}

		public void ActualizarSalidas(string pStCodProg)
		{
			try
			{
				this.com.ActualizarSalidas(pStCodProg);
			}
			catch(FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException x)
			{
				throw new COMException(x.GetType().FullName + "  " + Message); 
			}
			catch (TimeoutException timeout)
			{
				throw new COMException(timeout.GetType().FullName + "  " + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message); 
            }
		}

		public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
		{
			try
			{
				// The cast sits inside the try, so a non-array argument is reported as a
				// COMException that starts with the InvalidCastException type name.
				object[] parData = (object[])pArrPrograma;
				this.com.BuscarPathProgramaArreglo(parData, pStParams, pStTipUsua, pStCodUsua, out object[] aDataOut);
				// pDataOUT is assigned only on success, because every failure path throws.
				pDataOUT = aDataOut;
			}
			catch(FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException x)
			{
				throw new COMException(x.GetType().FullName + "  " + Message); 
			}
			catch (TimeoutException timeout)
			{
				throw new COMException(timeout.GetType().FullName + "  " + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message); 
            }
		}

		public int GenerarRMT(object pDataIN)
		{
			try
			{
				object[] parData = (object[])pDataIN;
				// The server's result code is returned unchanged.
				return this.com.GenerarRMT(parData);
			}
			catch(FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException x)
			{
				throw new COMException(x.GetType().FullName + "  " + Message); 
			}
			catch (TimeoutException timeout)
			{
				throw new COMException(timeout.GetType().FullName + "  " + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message); 
            }
		}


		public void AsignaEmpresa(object pDataIN)
		{
			try
			{
				object[] parData = (object[])pDataIN;
				this.com.AsignaEmpresa(parData);
			}
			catch(FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException x)
			{
				throw new COMException(x.GetType().FullName + "  " + Message); 
			}
			catch (TimeoutException timeout)
			{
				throw new COMException(timeout.GetType().FullName + "  " + Message); 
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message); 
            }
		}

		public void Dispose()
		{
			// A faulted channel is aborted, because Close on a faulted WCF channel throws; any
			// other channel is closed gracefully. com is not cleared, so any later call still uses
			// the closed channel.
			if (com != null)
			{
                if (((IClientChannel)this.com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)this.com).Abort();
                }
                else
                {
				    ((IClientChannel)this.com).Close();
                }
			}
		}

		/// <summary>
		/// Nothing subscribes this handler, and its body is empty.
		/// </summary>
		private void OnChannelFaulted(object sender, EventArgs e)
		{
		}

		public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
		{
			// Retries once after reconnecting, on communication or timeout failures. parData is
			// declared inside the try block, so each catch casts pDataIN again before the retry.
			try
			{
				object[] parData = (object[])pDataIN;
				int intReturn = this.com.EjecutarSQL(parData, out object[] aDataOut, out pStError);
				pDataOUT = aDataOut;
				return intReturn;
			}
			catch(FaultException e)
			{
				throw new COMException(e.Message);
			}
			catch (CommunicationException)
			{
				this.InicializaServer();
				object[] parData = (object[])pDataIN;
				int intReturn = this.com.EjecutarSQL(parData, out object[] aDataOut, out pStError);
				pDataOUT = aDataOut;
				return intReturn;
			}
			catch (TimeoutException)
			{
				this.InicializaServer();
				object[] parData = (object[])pDataIN;
				int intReturn = this.com.EjecutarSQL(parData, out object[] aDataOut, out pStError);
				pDataOUT = aDataOut;
				return intReturn;
			}
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message); 
            }
		}

	} // end Class KFdRpcap
}
