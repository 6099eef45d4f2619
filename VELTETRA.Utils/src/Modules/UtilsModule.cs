/*
 * Registers this assembly's types with Autofac. Every type except four console types is exposed
 * under each interface it implements. The resolver, the CLI and the answer providers are also
 * registered under their own class, so they can be injected by class, as
 * ClosestAvailablePortNumberAnswerProvider does with IsPortAvailableAnswerProvider.
 */
using VELTETRA.Meta;
using VELTETRA.Utils.FileSystem.AnswerProviders;
using VELTETRA.Utils.FileSystem.Resolvers;
using VELTETRA.Utils.Network.AnswerProviders;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.Utils.Modules;

using Autofac;
using System.Reflection;
using VELTETRA.Utils.Cli;

/// <summary>
/// Autofac module for registering utils services and components.
/// </summary>
public class UtilsModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Register all components in this assembly
        var thisAssembly = Assembly.GetExecutingAssembly();
        // The four console types are kept out of this scan, so none of them can be resolved
        // through their interfaces from this module.
        builder.RegisterAssemblyTypes(thisAssembly)
            .Where(t =>
                t != typeof(VELTETRA.Utils.Console.ChatSimulator) &&
                t != typeof(VELTETRA.Utils.Console.AliasedLogger) &&
                t != typeof(VELTETRA.Utils.Console.AliasedLoggerProvider) &&
                t != typeof(VELTETRA.Utils.Console.ProgressScope))
            .AsImplementedInterfaces();

        // Services:
        builder.RegisterType<CurrentDirectoryResolver>().AsSelf();
        // AsImplementedInterfaces above does not expose the concrete class, so these AsSelf
        // registrations are needed for injection by class.
        builder.RegisterType<VirtualCli>().AsSelf();

        // Answer providers:
        builder.RegisterType<DoesFileExistAnswerProvider>().AsSelf();
        builder.RegisterType<DoesDirectoryExistAnswerProvider>().AsSelf();
        // Required by ClosestAvailablePortNumberAnswerProvider's constructor, which asks for this
        // concrete class.
        builder.RegisterType<IsPortAvailableAnswerProvider>().AsSelf();
        builder.RegisterType<ClosestAvailablePortNumberAnswerProvider>().AsSelf();
        builder.RegisterType<PlatformPackageManagerNameAnswerProvider>().AsSelf();
        builder.RegisterType<IsPackageInstalledAnswerProvider>().AsSelf();
    }
}
