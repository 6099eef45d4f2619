/*
 * Autofac module that wires up network state monitoring. It registers this assembly's types, the
 * monitor as a single instance with its poll interval, and the shared network state service. It
 * also registers the platform-specific capability, WLAN, LAN and hardware retrieval solutions for
 * Linux or macOS.
 */
using Autofac;
using System.Reflection;
using VELTETRA.Knowledge.Networking.Linux;
using VELTETRA.Knowledge.Networking.macOS;
using VELTETRA.Knowledge.OperatingSystems.Linux;
using VELTETRA.Knowledge.OperatingSystems.macOS;
using System.Runtime.InteropServices;

namespace VELTETRA.Networking.State.Monitoring;

public class MonitoringModule : Autofac.Module
{
    /// <summary>
    /// How often HostNetworkStateMonitor polls the network state solutions.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(10);

    protected override void Load(ContainerBuilder builder)
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Registers every type in this assembly as itself; the explicit registrations below come
        // later, so for HostNetworkStateMonitor the singleton registration is the one Autofac
        // resolves by default.
        builder.RegisterAssemblyTypes(assembly)
            .AsSelf();

        // The interval is passed as a typed parameter because the container has no TimeSpan
        // registration to satisfy the constructor. It takes the value PollInterval has when Load
        // runs, which is ten seconds unless changed.
        builder.RegisterType<HostNetworkStateMonitor>()
            .WithParameter(TypedParameter.From(PollInterval))
            .AsSelf()
            .SingleInstance();

        // Single instance, so the monitor writes to the same CurrentState that every consumer of
        // the service reads.
        builder.RegisterType<HostNetworkStateService>()
            .As<IHostNetworkStateService>()
            .SingleInstance();

        // Only one branch runs. On any other platform none of the four solutions are registered,
        // and the monitor's constructor dependencies are then unmet.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            builder.RegisterType<VELTETRA.Knowledge.Networking.Linux.SupportedNetworkTypesRetrievalSolution>().As<VELTETRA.Knowledge.Common.ComplexStateRetrievalSolution<VELTETRA.Networking.Capabilities.DTOs.SupportedNetworkTypes>>();
            builder.RegisterType<VELTETRA.Knowledge.Networking.Linux.WLANStateRetrievalSolution>().As<VELTETRA.Knowledge.Networking.Common.IWLANStateRetrievalSolution>();
            builder.RegisterType<VELTETRA.Knowledge.Networking.Linux.LANStateRetrievalSolution>().As<VELTETRA.Knowledge.Networking.Common.ILANStateRetrievalSolution>();
            builder.RegisterType<VELTETRA.Knowledge.OperatingSystems.Linux.HostHardwareCapabilitiesRetrievalSolution>().As<VELTETRA.Knowledge.Common.IHostHardwareCapabilitiesRetrievalSolution>();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            builder.RegisterType<VELTETRA.Knowledge.Networking.macOS.SupportedNetworkTypesRetrievalSolution>().As<VELTETRA.Knowledge.Common.ComplexStateRetrievalSolution<VELTETRA.Networking.Capabilities.DTOs.SupportedNetworkTypes>>();
            builder.RegisterType<VELTETRA.Knowledge.Networking.macOS.WLANStateRetrievalSolution>().As<VELTETRA.Knowledge.Networking.Common.IWLANStateRetrievalSolution>();
            builder.RegisterType<VELTETRA.Knowledge.Networking.macOS.LANStateRetrievalSolution>().As<VELTETRA.Knowledge.Networking.Common.ILANStateRetrievalSolution>();
            builder.RegisterType<VELTETRA.Knowledge.OperatingSystems.macOS.HostHardwareCapabilitiesRetrievalSolution>().As<VELTETRA.Knowledge.Common.IHostHardwareCapabilitiesRetrievalSolution>();
        }
    }
}
