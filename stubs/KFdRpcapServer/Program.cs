// Stand-in for the application server, which can't be had here: it serves IKFdRpcapWCF over
// net.tcp from an in-memory SQLite database built from KFdRpcapServer.sql. A provider is a table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml;
using KFdRpcapBD.ServiceReference;
using Mono.Data.Sqlite;

namespace KFdRpcapServer
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	public class Server: IKFdRpcapWCF
	{
		static SqliteConnection db;
		string user;
		string company;

		static void Main(string[] args)
		{
			db = new SqliteConnection("Data Source=:memory:");
			db.Open();
			Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KFdRpcapServer.sql")));
			var host = new ServiceHost(typeof(Server));
			var endpoint = host.AddServiceEndpoint(typeof(IKFdRpcapWCF), new NetTcpBinding(SecurityMode.None),
				"net.tcp://localhost:" + args[0] + "/IKFdRpcapWCF");
			// Mono drops [ServiceKnownType] on synchronous operations.
			foreach (OperationDescription operation in endpoint.Contract.Operations)
			{
				operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
				operation.Behaviors.Add(new KnownArrays(operation));
			}
			host.Description.Behaviors.Add(new Faults());
			host.Open();
			Console.WriteLine("KFdRpcapServer listening on port " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		static SqliteCommand Command(string sql, object[] values)
		{
			var command = new SqliteCommand(sql, db);
			foreach (object value in values)
				command.Parameters.Add(new SqliteParameter { Value = value });
			return command;
		}

		static int Exec(string sql, params object[] values)
		{
			lock (db)
				return Command(sql, values).ExecuteNonQuery();
		}

		static object[] Query(string sql, params object[] values)
		{
			var rows = new List<object>();
			lock (db)
				using (var reader = Command(sql, values).ExecuteReader())
					while (reader.Read())
					{
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
					}
			return rows.ToArray();
		}

		void Logged()
		{
			if (user == null)
				throw new FaultException("Debe ingresar con ProgramLogin antes de usar el servidor");
		}

		/// <summary>
		/// The provider's table, checked against the database, and its column names.
		/// </summary>
		string Table(string provider, out string[] columns)
		{
			Logged();
			if (Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name = ?", provider).Length == 0)
				throw new FaultException("Proveedor desconocido: " + provider);
			columns = Query("PRAGMA table_info(\"" + provider + "\")").Select(c => (string)((object[])c)[1]).ToArray();
			return "\"" + provider + "\"";
		}

		static object[] Values(object value)
		{
			return value as object[] ?? new[] { value };
		}

		public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
		{
			object[] found = Query("SELECT codigo, nombre FROM usuarios WHERE codigo = ? AND clave = ?", pDataIN[0], pDataIN[1]);
			if (found.Length == 0)
			{
				pDataOUT = new object[0];
				pStError = "Usuario o clave incorrectos";
				return 1;
			}
			pDataOUT = (object[])found[0];
			pStError = "";
			user = (string)pDataIN[0];
			return 0;
		}

		public void AsignaEmpresa(object[] pDataIN)
		{
			Logged();
			if (Query("SELECT codigo FROM empresas WHERE codigo = ?", pDataIN[0]).Length == 0)
				throw new FaultException("Empresa desconocida: " + pDataIN[0]);
			company = (string)pDataIN[0];
		}

		public DateTime BuscarFechaServidor()
		{
			Logged();
			return DateTime.Now;
		}

		public int Generic(object[] pDataIN, out object[] pDataOUT)
		{
			Logged();
			pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
			return pDataIN.Length;
		}

		public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
		{
			Logged();
			pDataOUT = pArrPrograma.Select(code => Query("SELECT path FROM programas WHERE codigo = ?", code)
				.Select(r => ((object[])r)[0]).DefaultIfEmpty("").First()).ToArray();
		}

		public void ActualizarSalidas(string pStCodProg)
		{
			Logged();
			Exec("INSERT INTO salidas (usuario, programa, fecha) VALUES (?, ?, ?)", user, pStCodProg, DateTime.Now.ToString("s"));
		}

		public int GenerarRMT(object[] pDataIN)
		{
			Logged();
			lock (db)
			{
				Exec("INSERT INTO rmt (usuario, datos) VALUES (?, ?)", user, string.Join("|", pDataIN));
				return Convert.ToInt32(((object[])Query("SELECT last_insert_rowid()")[0])[0]);
			}
		}

		public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
		{
			Logged();
			pStError = "";
			try
			{
				pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
				return 0;
			}
			catch (SqliteException e)
			{
				pDataOUT = new object[0];
				pStError = e.Message;
				return 1;
			}
		}

		public object AS_GetProviderNames()
		{
			Logged();
			return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'")
				.Select(r => ((object[])r)[0]));
		}

		public object AS_GetParams(string ProviderName, ref object OwnerData)
		{
			Table(ProviderName, out string[] columns);
			return columns.Cast<object>().ToArray();
		}

		public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
		{
			string table = Table(ProviderName, out string[] columns);
			object[] rows = CommandText == "" ? Query("SELECT * FROM " + table) : Query(CommandText, Params);
			if (Count >= 0)
				rows = rows.Take(Count).ToArray();
			RecsOut = rows.Length;
			return rows;
		}

		public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
		{
			string table = Table(ProviderName, out string[] columns);
			return Query("SELECT * FROM " + table + " WHERE \"" + columns[0] + "\" = ?", Row).FirstOrDefault();
		}

		public object AS_DataRequest(string ProviderName, object[] Data)
		{
			string table = Table(ProviderName, out string[] columns);
			return Query("SELECT * FROM " + table + " WHERE \"" + columns[0] + "\" IN ("
				+ string.Join(", ", Data.Select(d => "?")) + ")", Data);
		}

		public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
		{
			string table = Table(ProviderName, out string[] columns);
			var errors = new List<object>();
			foreach (object row in Values(Delta))
			{
				try
				{
					object[] values = Values(row);
					Exec("INSERT OR REPLACE INTO " + table + " VALUES (" + string.Join(", ", values.Select(v => "?")) + ")", values);
				}
				catch (SqliteException e)
				{
					errors.Add(e.Message);
					if (MaxErrors >= 0 && errors.Count > MaxErrors)
						break;
				}
			}
			ErrorCount = errors.Count;
			return errors.Count == 0 ? null : errors.ToArray();
		}

		public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
		{
			Table(ProviderName, out string[] columns);
			Exec(CommandText, Values(Params));
		}
	}

	/// <summary>
	/// Serializer behavior that knows object[] on every operation.
	/// </summary>
	class KnownArrays: DataContractSerializerOperationBehavior
	{
		public KnownArrays(OperationDescription operation): base(operation)
		{
		}

		static IList<Type> With(IList<Type> knownTypes)
		{
			return new List<Type>(knownTypes ?? new Type[0]) { typeof(object[]) };
		}

		public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
		{
			return base.CreateSerializer(type, name, ns, With(knownTypes));
		}

		public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
		{
			return base.CreateSerializer(type, name, ns, With(knownTypes));
		}
	}

	/// <summary>
	/// Sends every error as a fault with the exception's text, related to its request, since
	/// Mono's own fault replies carry no RelatesTo header.
	/// </summary>
	class Faults: IErrorHandler, IServiceBehavior
	{
		public bool HandleError(Exception error)
		{
			return true;
		}

		public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
			fault = Message.CreateMessage(version, MessageFault.CreateFault(FaultCode.CreateSenderFaultCode(null),
				new FaultReason(error.Message)), "http://www.w3.org/2005/08/addressing/soap/fault");
			if (OperationContext.Current != null)
				fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
		}

		public void AddBindingParameters(ServiceDescription service, ServiceHostBase host, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceDescription service, ServiceHostBase host)
		{
			foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
				dispatcher.ErrorHandlers.Add(this);
		}

		public void Validate(ServiceDescription service, ServiceHostBase host)
		{
		}
	}
}
