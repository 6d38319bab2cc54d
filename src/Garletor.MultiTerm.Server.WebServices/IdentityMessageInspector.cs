using System;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Garletor.Enterprise2.Platform;
using Garletor.Enterprise2.Platform.Client.IdentityModel;

namespace Garletor.MultiTerm.Server.WebServices
{
	public class IdentityMessageInspector : IDispatchMessageInspector
	{
		private Guid _userId = Guid.Empty;

		private Guid UserId
		{
			get
			{
				if (_userId == Guid.Empty)
				{
					// Impersonate the System user once to identify the user id.
					IdentityHelper.SetCurrentThreadToSystemUniqueIdentity();

					ServiceConfiguration configuration = new ServiceConfiguration();
					UserManager2011Client userManager = new UserManager2011Client();

					_userId = userManager.GetUserId(configuration.Username);

					// Throwing leaves _userId empty, so the next access repeats the lookup instead
					// of caching a failure.
					if (_userId == Guid.Empty)
					{
						throw new InvalidOperationException("The configured user identity is incorrect.");
					}
				}

				return _userId;
			}
		}

		/// <summary>
		/// Running with Studio services client we must flow the current user principal identity with it. We use special system
		/// unique identity to get base principal object and we must do it only once, as doing it in each request spoils the performance.
		/// For each service call we remember the principal object which is currently set and set the configured user
		/// as the thread's identity. At the end the thread wide principal object is set back to the remembered one.
		/// </summary>
		/// <returns>Returns current principal object of the thread.</returns>
		public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
		{
			if (request != null)
			{
				// Capture the principal before reading UserId, because the first read switches the
				// thread to the System identity; swapping these lines would restore System after
				// the reply.
				IPrincipal principal = Thread.CurrentPrincipal;

				IdentityHelper.SetCurrentThreadUniqueIdentity(UserId);

				// WCF passes this value back to BeforeSendReply as correlationState.
				return principal;
			}

			// A null correlation state makes BeforeSendReply leave the thread principal unchanged.
			return null;
		}

		/// <summary>
		/// Called after AfterReceiveRequest. Sets the original principal object in the effect when the thread entered service implmentation.
		/// </summary>
		public void BeforeSendReply(ref Message reply, object correlationState)
		{
			IPrincipal originalPrincipal = correlationState as IPrincipal;

			if (originalPrincipal != null)
			{
				Thread.CurrentPrincipal = originalPrincipal;
			}
		}
	}
}
