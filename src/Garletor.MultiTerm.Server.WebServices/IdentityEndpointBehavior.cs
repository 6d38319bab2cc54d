using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Garletor.MultiTerm.Server.WebServices
{
	/// <summary>
	/// Runs each call of the endpoint as the configured user, through an IdentityMessageInspector.
	/// </summary>
	public class IdentityEndpointBehavior : IEndpointBehavior
	{
		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
		}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
			// The inspector is added on the service side only. ApplyClientBehavior adds nothing,
			// so client proxies that use this behavior get no inspector.
			endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new IdentityMessageInspector());
		}

		public void Validate(ServiceEndpoint endpoint)
		{
		}
	}
}
