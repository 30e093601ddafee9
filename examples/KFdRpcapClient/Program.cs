/*
 * Logs in to the application server at the given host and port, then prints the server date, the
 * rows of the given SQL query and the provider names. It returns 1 if login fails.
 */
using System;
using KFdRpcapBD;

// The desktop client's part: KFdRpcapClient host port user password "sql"
using (var client = new KFdRpcap())
{
	client.Set_Appserver(args[0], args[1]);
	int login = client.ProgramLogin(new object[] { args[2], args[3] }, out object user, out string error);
	Console.WriteLine("ProgramLogin: " + login + (login == 0 ? " " + string.Join(", ", (object[])user) : " " + error));
	if (login != 0)
		return 1;
	Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());
	int result = client.EjecutarSQL(new object[] { args[4] }, out object rows, out error);
	Console.WriteLine("EjecutarSQL: " + result + " " + error);
	foreach (object[] row in (object[])rows)
		Console.WriteLine("  " + string.Join(" | ", row));
	Console.WriteLine("AS_GetProviderNames: " + client.AS_GetProviderNames());
}
return 0;
