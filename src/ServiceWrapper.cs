using System.ServiceModel;

namespace KactusDiscovery
{
	/// <summary>
	/// Opens a session channel of contract T to the application server at
	/// net.tcp://host:port/T.
	/// </summary>
	public class ServiceWrapper<T>
	{
		public T Channel { get; }

		public ServiceWrapper(string host, string port)
		{
			var address = new EndpointAddress($"net.tcp://{host}:{port}/{typeof(T).Name}");
			Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address).CreateChannel();
		}
	}
}
