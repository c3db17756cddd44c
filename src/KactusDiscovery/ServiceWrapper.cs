using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// This opens channels of the service contract T on the app server, at
    /// net.tcp://server:port/T, without Windows security. NetTcpBinding gives the session that
    /// the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private ChannelFactory<T> factory;

        public ServiceWrapper(string server, string port)
        {
            factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + server + ":" + port + "/" + typeof(T).Name));
        }

        public T Channel
        {
            get { return factory.CreateChannel(); }
        }
    }
}
