/*
 * Registers the hotspot services with Autofac. Every type in this assembly is registered as
 * itself. Package executors, the platform resolver and answer providers from shared libraries are
 * registered either against their interfaces or as themselves.
 */
using System.Reflection;
using Autofac;
using VELTETRA.Knowledge.Networking.Linux;
using VELTETRA.Knowledge.OperatingSystems.Linux;
using VELTETRA.Meta;
using VELTETRA.Utils.FileSystem.AnswerProviders;
using VELTETRA.Utils.OperatingSystems.Common;
using VELTETRA.Utils.OperatingSystems.Linux;
using VELTETRA.Utils.Platform.DataObjects;
using VELTETRA.Utils.Platform.Resolvers;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.HotspotManager;

public class HotspotModule : Autofac.Module
{
	protected override void Load(ContainerBuilder builder)
	{
		Assembly assembly = Assembly.GetExecutingAssembly();
		// Makes each concrete type in the executing assembly, such as HotspotManager and
		// PlatformConfigurator, resolvable under its own type.
		builder
			.RegisterAssemblyTypes(assembly)
			.AsSelf();

		builder
			.RegisterType<EnsurePackagesInstalledExecutor>()
			.As<IEnsurePackagesInstalledExecutor>();

		// With SingleInstance, one resolver is shared by every consumer in the container. The
		// other registrations here keep Autofac's default of a new instance per dependency.
		builder.RegisterType<PlatformInfoResolver>().As<IArtifactResolver<PlatformInfo>>().SingleInstance();

		// Exposed both through its interface and as itself, so either can be injected.
		builder.RegisterType<InstallPackageExecutor>().As<IInstallPackageExecutor>().AsSelf();
		builder.RegisterType<RemovePackageExecutor>().As<IRemovePackageExecutor>();

		builder.RegisterType<IsSystemdUsedAnswerProvider>().AsSelf();
		builder.RegisterType<IsSystemdUnitPresentAnswerProvider>().AsSelf();
		builder.RegisterType<IsNetworkManagerUsedAnswerProvider>().AsSelf();
		builder.RegisterType<IsAPandWirelessClientCapableInterfacePresentAnswerProvider>().AsSelf();
		builder.RegisterType<IsAPandWirelessClientCapableInterfaceSetPresentAnswerProvider>().AsSelf();
		builder.RegisterType<IsAPandWirelessClientCapabilityPresentAnswerProvider>().AsSelf();
		builder.RegisterType<IsAPmodeCapableInterfacePresentAnswerProvider>().AsSelf();
		builder.RegisterType<IsPackageInstalledAnswerProvider>().AsSelf();
		builder.RegisterType<ListOfAvailableWifiNetworksRetrievalSolution>().AsSelf();
	}
}
