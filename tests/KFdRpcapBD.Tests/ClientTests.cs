using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace KFdRpcapBD.Tests
{
	/// <summary>
	/// Calls of a desktop client that leave the stand-in's data table as it is.
	/// </summary>
	public class ClientTests: IClassFixture<StandIn>
	{
		readonly StandIn server;

		public ClientTests(StandIn server)
		{
			this.server = server;
		}

		[Fact]
		public void CallBeforeSet_AppserverIsComException()
		{
			Assert.Throws<COMException>(() => new KFdRpcap().BuscarFechaServidor());
		}

		[Fact]
		public void ProgramLoginGivesUserOrError()
		{
			var client = new KFdRpcap();
			client.Set_Appserver("127.0.0.1", server.Port);
			Assert.Equal(1, client.ProgramLogin(new object[] { "ANA", "mala" }, out object data, out string error));
			Assert.Equal("Usuario o clave incorrectos", error);
			Assert.Equal(0, client.ProgramLogin(new object[] { "ANA", "ana123" }, out data, out error));
			Assert.Equal(new object[] { "ANA", "Ana Perez" }, data);
		}

		[Fact]
		public void AsignaEmpresaSetsCompanyAndRefusesUnknownOne()
		{
			var client = server.Client();
			client.AsignaEmpresa(new object[] { "002" });
			// Generic echoes the session's user and company first, so item 1 shows the company
			// just assigned.
			client.Generic(DBNull.Value, out object data);
			Assert.Equal("002", ((object[])data)[1]);
			var e = Assert.Throws<COMException>(() => client.AsignaEmpresa(new object[] { "999" }));
			Assert.Equal("Empresa desconocida: 999", e.Message);
		}

		[Fact]
		public void BuscarFechaServidorGivesServerDate()
		{
			Assert.InRange(server.Client().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
		}

		[Fact]
		public void GenericSendsItemsAndDBNullAsEmptyString()
		{
			var client = server.Client();
			Assert.Equal(2, client.Generic(new object[] { "a", 5 }, out object data));
			Assert.Equal(new object[] { "ADMIN", null, "a", 5 }, data);
			// DBNull.Value is expected to go as one empty-string item, so the count is 1 and the
			// echo ends with "".
			Assert.Equal(1, client.Generic(DBNull.Value, out data));
			Assert.Equal(new object[] { "ADMIN", null, "" }, data);
		}

		[Fact]
		public void BuscarPathProgramaArregloGivesEachPath()
		{
			server.Client().BuscarPathProgramaArreglo(new object[] { "CON002", "NADA", "NOM001" }, "", "A", "ADMIN", out object data);
			Assert.Equal(new object[] { @"C:\Programas\Contabilidad.exe", "", @"C:\Programas\Nomina.exe" }, data);
		}

		[Fact]
		public void ActualizarSalidasAddsExit()
		{
			var client = server.Client();
			client.ActualizarSalidas("CON002");
			client.EjecutarSQL(new object[] { "SELECT usuario FROM salidas WHERE programa = ?", "CON002" }, out object rows, out string error);
			// Single holds only while no other test in this class records an exit for CON002.
			Assert.Equal(new object[] { "ADMIN" }, ((object[])rows).Single());
		}

		[Fact]
		public void GenerarRMTAddsRowAndGivesItsId()
		{
			var client = server.Client();
			int first = client.GenerarRMT(new object[] { "N1", 10 });
			int second = client.GenerarRMT(new object[] { "N2", 20 });
			Assert.Equal(first + 1, second);
			client.EjecutarSQL(new object[] { "SELECT datos FROM rmt WHERE id = ?", second }, out object rows, out string error);
			Assert.Equal(new object[] { "N2|20" }, ((object[])rows).Single());
		}

		[Fact]
		public void EjecutarSQLGivesRowsOrError()
		{
			var client = server.Client();
			Assert.Equal(0, client.EjecutarSQL(new object[] { "SELECT id, nombre FROM clientes WHERE ciudad = ? ORDER BY id", "Bogota" }, out object rows, out string error));
			// SQLite integers come back as long, hence 1L and 3L.
			Assert.Equal(new object[] { new object[] { 1L, "Comercial Andina" }, new object[] { 3L, "Ferreteria Central" } }, rows);
			Assert.Equal(1, client.EjecutarSQL(new object[] { "SELEC nada" }, out rows, out error));
			Assert.Contains("syntax error", error);
		}

		[Fact]
		public void ProviderReads()
		{
			var client = server.Client();
			object owner = null;
			Assert.Contains("clientes", ((string)client.AS_GetProviderNames()).Split(','));
			Assert.Equal(new object[] { "id", "nombre", "ciudad" }, client.AS_GetParams("clientes", ref owner));
			Assert.Equal(new object[] { 2L, "Textiles del Sur", "Cali" }, client.AS_RowRequest("clientes", 2, 0, ref owner));
			// AS_DataRequest builds IN (?, ?) on the first column, id, so keys 1 and 3 give those
			// two rows.
			Assert.Equal(new object[] { 1L, 3L }, ((object[])client.AS_DataRequest("clientes", new object[] { 1, 3 })).Select(r => ((object[])r)[0]));
			var e = Assert.Throws<COMException>(() => client.AS_GetParams("nada", ref owner));
			Assert.Equal("Proveedor desconocido: nada", e.Message);
		}

		[Fact]
		public void AS_GetRecordsGivesAllRowsOrCountOfCommandRows()
		{
			var client = server.Client();
			object parameters = DBNull.Value, owner = null;
			// With Count -1 nothing is cut and all three rows come back; a null command text is
			// expected to read the whole table.
			Assert.Equal(3, ((object[])client.AS_GetRecords("clientes", -1, out int count, 0, null, ref parameters, ref owner)).Length);
			Assert.Equal(3, count);
			parameters = new object[] { "Bogota" };
			// Count 1 keeps only the first of the two Bogota rows, and RecsOut reports 1.
			object rows = client.AS_GetRecords("clientes", 1, out count, 0, "SELECT nombre FROM clientes WHERE ciudad = ? ORDER BY id", ref parameters, ref owner);
			Assert.Equal(new object[] { new object[] { "Comercial Andina" } }, rows);
			Assert.Equal(1, count);
		}
	}
}
