/*
 * Builds the WCF ServiceHost for MultiTermIntegrationService. It listens on localhost at the port
 * that ServiceConfiguration reads from the registry. It enables metadata over HTTP GET and adds a
 * diagnostics behavior. It exposes a single BasicHttpBinding endpoint at the base address, with
 * culture and identity behaviors on that endpoint.
 */
using System;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using Garletor.Enterprise2.Platform.Client.Communication;
using Garletor.StudioServer.Services.Core.Hosting;

namespace Garletor.MultiTerm.Server.WebServices
{
    [HostedServiceFactoryExtension(Id = "MultiTermIntegrationServiceFactory", Name = "MultiTerm Integration Service Factory", Description = "MultiTerm Integration Service Factory", MultiInstance = false)]
    public class MultiTermIntegrationServiceFactory : HostedServiceFactory<MultiTermIntegrationService, IMultiTermIntegrationService>
    {
        public override ServiceHost Create(string baseAddress)
        {
            ServiceConfiguration configuration = new ServiceConfiguration();

            // The host name is fixed to localhost and the port comes from the registry or its
            // default.
            string url = string.Format(CultureInfo.InvariantCulture, "http://localhost:{0}/MultiTermIntegrationService", configuration.Port);
            ServiceHost serviceHost = new ServiceHost(typeof(MultiTermIntegrationService), new Uri[] { new Uri(url) });

			var serviceMetadataBehavior = new ServiceMetadataBehavior();
			serviceMetadataBehavior.HttpGetEnabled = true;
			serviceHost.Description.Behaviors.Add(serviceMetadataBehavior);

            serviceHost.Description.Behaviors.Add(new DiagnosticBehavior("App.Diagnostics"));

            // An empty relative address places the endpoint at the base URL itself.
            serviceHost.AddServiceEndpoint(typeof(IMultiTermIntegrationService), new BasicHttpBinding(), string.Empty);

            // Only one endpoint with this contract was added just above, so this lookup finds it
            // and the behaviors below apply to it.
            ServiceEndpoint serviceEndpoint = serviceHost.Description.Endpoints.Where(ea => ea.Contract.ContractType == typeof(IMultiTermIntegrationService)).SingleOrDefault();
            serviceEndpoint.Behaviors.Add(new CultureBehavior());
            serviceEndpoint.Behaviors.Add(new IdentityEndpointBehavior());

            return serviceHost;
        }
    }
}
