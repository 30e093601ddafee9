using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KFdRpcapBD.Tests
{
	/// <summary>
	/// Writes through providers and restarts of the stand-in, on a stand-in of their own.
	/// </summary>
	public class SessionTests: IClassFixture<StandIn>
	{
		readonly StandIn server;

		public SessionTests(StandIn server)
		{
			this.server = server;
		}

		[Fact]
		public void AS_ApplyUpdatesWritesRowsAndCountsFailures()
		{
			var client = server.Client();
			object owner = null;
			object delta = new object[] { new object[] { 4, "Nuevo", "Pasto" }, new object[] { 2, "Cambiado", "Cali" } };
			Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("clientes", delta, 0, out int errors, ref owner));
			Assert.Equal(0, errors);
			Assert.Equal(new object[] { 2L, "Cambiado", "Cali" }, client.AS_RowRequest("clientes", 2, 0, ref owner));
			Assert.Equal(new object[] { 4L, "Nuevo", "Pasto" }, client.AS_RowRequest("clientes", 4, 0, ref owner));
			delta = new object[] { new object[] { 5, null, "Cali" }, new object[] { 6, "Otro", "Cali" } };
			Assert.Single((object[])client.AS_ApplyUpdates("clientes", delta, -1, out errors, ref owner));
			Assert.Equal(1, errors);
		}

		[Fact]
		public void AS_ExecuteRunsCommandWithParams()
		{
			var client = server.Client();
			object parameters = new object[] { "Tunja", 3 }, owner = null;
			client.AS_Execute("clientes", "UPDATE clientes SET ciudad = ? WHERE id = ?", ref parameters, ref owner);
			Assert.Equal(new object[] { 3L, "Ferreteria Central", "Tunja" }, client.AS_RowRequest("clientes", 3, 0, ref owner));
		}

		[Fact]
		public void RetryingCallsLogInAgainAfterDroppedSession()
		{
			var client = server.Client();
			server.Stop();
			server.Start();
			object parameters = new object[] { 1 }, owner = null;
			// The session died with the old process, so the call is expected to log in again and
			// retry.
			object rows = client.AS_GetRecords("clientes", -1, out int count, 0, "SELECT nombre FROM clientes WHERE id = ?", ref parameters, ref owner);
			Assert.Equal(new object[] { new object[] { "Comercial Andina" } }, rows);
			server.Stop();
			server.Start();
			client.EjecutarSQL(new object[] { "SELECT ciudad FROM clientes WHERE id = ?", 2 }, out rows, out string error);
			Assert.Equal(new object[] { new object[] { "Cali" } }, rows);
			server.Stop();
			Assert.Throws<COMException>(() => client.EjecutarSQL(new object[] { "SELECT 1" }, out rows, out error));
			// While the server is down, login is expected to give 1 rather than throw.
			Assert.Equal(1, client.ProgramLogin(new object[] { "ADMIN", "secreto" }, out rows, out error));
			// Restarted so the fixture's Stop finds a running process.
			server.Start();
		}

		[Fact]
		public void DisposeClosesOrAbortsFaultedChannel()
		{
			server.Client().Dispose();
			var client = server.Client();
			server.Stop();
			server.Start();
			// The first failed call leaves the channel open; the second faults it.
			Assert.Throws<COMException>(() => client.BuscarFechaServidor());
			Assert.Throws<COMException>(() => client.BuscarFechaServidor());
			client.Dispose();
		}
	}
}
