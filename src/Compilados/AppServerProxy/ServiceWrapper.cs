using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string server, string service)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            EndpointAddress address = new EndpointAddress("net.tcp://" + server + "/" + service);
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
