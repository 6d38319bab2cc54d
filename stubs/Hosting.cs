// Stand-in for the Studio platform's service hosting and plug-in framework, which cannot be had here:
// only the members that the MultiTerm Integration Service uses. The real service host finds factories by their
// extension attribute and calls Create; here example/Program.cs plays that part.
using System;
using System.ServiceModel;

namespace Garletor.Core.PluginFramework
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public abstract class ExtensionAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

namespace Garletor.StudioServer.Services.Core.Hosting
{
    public sealed class HostedServiceFactoryExtensionAttribute : Garletor.Core.PluginFramework.ExtensionAttribute
    {
        public bool MultiInstance { get; set; }
    }

    public abstract class HostedServiceFactory<TService, TContract> where TService : TContract
    {
        public abstract ServiceHost Create(string baseAddress);
    }
}
