using Autofac;
using Microsoft.Extensions.Logging;
using VELTETRA.Networking.WireGuard.Platform;
using VELTETRA.Networking.WireGuard.Stun;

namespace VELTETRA.Networking.WireGuard.DI;

/// <summary>
///     Module for WireGuard sidecar dependency injection. Registers IWireGuardSidecar, IStunClient
///     and platform-specific IPlatformInterfaceConfigurator.
/// </summary>
public class WireGuardModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One StunClient is shared by all consumers for the container's lifetime.
        builder.RegisterType<StunClient>()
            .As<IStunClient>()
            .SingleInstance();

        // Registered as a singleton, so every resolve of IWireGuardSidecar in this container
        // returns the same instance.
        builder.RegisterType<WireGuardSidecar>()
            .As<IWireGuardSidecar>()
            .SingleInstance();

        // Single IPlatformInterfaceConfigurator for the current OS (matches PlatformInterfaceConfiguratorFactory.Create)
        builder.Register(c => PlatformInterfaceConfiguratorFactory.Create(c.Resolve<ILoggerFactory>()))
            .As<IPlatformInterfaceConfigurator>()
            .SingleInstance();
    }
}
