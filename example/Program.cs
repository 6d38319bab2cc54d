// The start: plays the service host's part, which loads the MultiTerm Integration Service plug-in through its factory.
using System;
using System.ServiceModel;
using Garletor.MultiTerm.Server.WebServices;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            ServiceHost host = new MultiTermIntegrationServiceFactory().Create(null);
            host.Open();
            Console.WriteLine("MultiTerm Integration Service listening at {0} (WSDL at ?wsdl); stop with Ctrl+C.", host.BaseAddresses[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
