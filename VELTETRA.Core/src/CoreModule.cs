using Autofac;
using VELTETRA.Device;
using VELTETRA.DomainManager.Client.DI;
using VELTETRA.Utils.FileSystem.AnswerProviders;

namespace VELTETRA.Core;

/// <summary>
/// The Core's own registrations: 007's device services, and the Domain Manager client at
/// DomainManager__BaseUrl (else the module's default) with the identity its state monitor polls for.
/// </summary>
public class CoreModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One Identity object serves both the registration and the provider lambda. The lambda
        // reads InstanceIdentityString on every call, so later changes to this object reach the
        // state monitor.
        var identity = new Identity(new DoesFileExistAnswerProvider());
        builder.RegisterInstance(identity);
        builder.RegisterType<DeviceCapabilitiesService>().As<IDeviceCapabilitiesService>().SingleInstance();
        builder.RegisterType<DeviceSetupDefaultsService>().As<IDeviceSetupDefaultsService>().SingleInstance();

        var baseUrl = Environment.GetEnvironmentVariable("DomainManager__BaseUrl");
        // Only an unset variable falls back to the module's default; an empty value is passed on
        // as the base URL.
        builder.RegisterModule(baseUrl is null
            ? new DomainManagerClientModule(instanceIdentityProvider: () => identity.InstanceIdentityString)
            : new DomainManagerClientModule(baseUrl, () => identity.InstanceIdentityString));
    }
}
