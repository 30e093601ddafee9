using System.ServiceModel;

namespace KactusDiscovery
{
	/// <summary>
	/// Opens a session channel of contract T to the application server at
	/// net.tcp://valueA:valueB/T, valueA being the host and valueB the TCP port.
	/// </summary>
	public class ServiceWrapper<T>
	{
		public T Channel { get; }

		public ServiceWrapper(string valueA, string valueB)
		{
			var address = new EndpointAddress($"net.tcp://{valueA}:{valueB}/{typeof(T).Name}");
			Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address).CreateChannel();
		}
	}
}
