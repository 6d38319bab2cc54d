using System;
using System.ServiceModel;
using Garletor.MultiTerm.Server.WebServices;
using Xunit;

namespace Garletor.MultiTerm.Server.WebServices.Tests
{
    /// <summary>Hosts the service as the service host does, through its factory, and gives a WCF client of it.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly ServiceHost host;
        private readonly ChannelFactory<IMultiTermIntegrationService> factory;

        public ServiceFixture()
        {
            // The host is built through the same factory the service host uses, with null passed
            // as its argument.
            host = new MultiTermIntegrationServiceFactory().Create(null);
            host.Open();
            // The client talks to the first base address over BasicHttpBinding.
            factory = new ChannelFactory<IMultiTermIntegrationService>(new BasicHttpBinding(), new EndpointAddress(host.BaseAddresses[0]));
            Client = factory.CreateChannel();
        }

        public IMultiTermIntegrationService Client { get; private set; }

        /// <summary>Logs in and connects to a termbase; returns the session id.</summary>
        public string Connect(params string[] termbaseNames)
        {
            // Every call logs in again, so each caller gets a separate session.
            string sessionId = Client.LogIn();
            foreach (string termbaseName in termbaseNames)
            {
                Client.ConnectToTermbase(sessionId, termbaseName);
            }

            return sessionId;
        }

        public void Dispose()
        {
            // The client factory is closed while the host is still open, and the host is closed
            // after it.
            factory.Close();
            host.Close();
        }
    }

    /// <summary>
    /// Declaring the collection makes xUnit create one ServiceFixture and share it with every class
    /// marked "Service".
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
