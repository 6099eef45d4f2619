/*
 * Registers this assembly's types with Autofac under their own type and every interface they
 * implement, leaving NmcliWifiScanStrategy as the one IWifiNetworkScanStrategy this module
 * registers.
 */
using Autofac;
using VELTETRA.Knowledge.Networking.Common;
using System.Linq;
using System.Reflection;

namespace VELTETRA.Knowledge.Networking.Linux.DI;

public class KnowledgeNetworkingLinuxModule : Autofac.Module
{
    protected override void Load( ContainerBuilder builder )
    {
        var executingAssembly = Assembly.GetExecutingAssembly();

        // Concrete scan strategies are skipped by this filter, while the interface itself still
        // passes it.
        builder.RegisterAssemblyTypes(executingAssembly)
               .Where(t => !typeof(IWifiNetworkScanStrategy).IsAssignableFrom(t) || t.IsInterface)
               .AsSelf()
               .AsImplementedInterfaces();

        builder.RegisterType<NmcliWifiScanStrategy>()
               .As<IWifiNetworkScanStrategy>();
    }
}
