using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using KFdRpcapBD;

namespace KFdRpcapBD.Tests
{
	/// <summary>
	/// Runs the application server stand-in (stubs/KFdRpcapServer) under Mono on a free loopback port.
	/// </summary>
	public sealed class StandIn: IDisposable
	{
		public readonly string Port;
		Process process;

		public StandIn()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
			listener.Stop();
			Start();
		}

		public void Start()
		{
			string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
				"../../../../../stubs/KFdRpcapServer/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/KFdRpcapServer.exe"));
			process = Process.Start(new ProcessStartInfo("mono", exe + " " + Port) { RedirectStandardOutput = true });
			process.StandardOutput.ReadLine();
		}

		public void Stop()
		{
			process.Kill();
			process.WaitForExit();
		}

		/// <summary>
		/// A KFdRpcap connected to the stand-in and logged in as ADMIN.
		/// </summary>
		public KFdRpcap Client()
		{
			var client = new KFdRpcap();
			client.Set_Appserver("127.0.0.1", Port);
			client.ProgramLogin(new object[] { "ADMIN", "secreto" }, out object data, out string error);
			return client;
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
