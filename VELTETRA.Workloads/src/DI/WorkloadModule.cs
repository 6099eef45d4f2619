using Autofac;
using Microsoft.Extensions.Logging;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Common.DTOs;
using VELTETRA.Logging.Services;
using VELTETRA.Workloads.Capabilities;
using VELTETRA.Workloads.Definitions;
using VELTETRA.Workloads.Downloads;
using VELTETRA.Workloads.Hosts;

namespace VELTETRA.Workloads.DI;

/// <summary>
/// Registers workload definitions, host registry, download strategies, the local host and managers.
/// Every registration is a singleton.
/// </summary>
public class WorkloadModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Register definitions
        builder.RegisterType<AIInferenceWorkloadDefinition>().As<IWorkloadDefinition>().SingleInstance();
        // Each definition is exposed as IWorkloadDefinition, so resolving the collection yields
        // all three. Resolving a single one gives the last registered.
        builder.RegisterType<AIApiWorkloadDefinition>().As<IWorkloadDefinition>().SingleInstance();
        builder.RegisterType<AISandboxWorkloadDefinition>().As<IWorkloadDefinition>().SingleInstance();

        // Register host registry before hosts so it can be injected via DI
        builder.RegisterType<WorkloadHostRegistry>().As<IWorkloadHostRegistry>().SingleInstance();

        // Register download strategies (concrete + factory)
        builder.RegisterType<HfCliWorkloadComponentDownloadStrategy>().AsSelf().SingleInstance();
        // Registered as concrete types because the factory's constructor takes the concrete
        // strategies, not the interface.
        builder.RegisterType<HttpWorkloadComponentDownloadStrategy>().AsSelf().SingleInstance();
        builder.RegisterType<WorkloadComponentDownloadStrategyFactory>()
            .As<IWorkloadComponentDownloadStrategyFactory>()
            .SingleInstance();

        // Register the shared local host — HostInfo is detected once at startup here,
        // then shared across all capabilities on this host.
        builder.Register(c =>
            {
                // Runs when the container is built because of AutoActivate below, so hardware
                // detection blocks startup once.
                var hostInfo = DetectHostInfo(c);
                var logger = c.Resolve<ILogger<LocalWorkloadHost>>();
                // Optional collaborators: if a service is not registered, null is passed instead
                // of failing resolution.
                var progressWriter = c.TryResolve<IProgressConsoleWriter>(out var pw) ? pw : null;
                var strategyFactory = c.TryResolve<IWorkloadComponentDownloadStrategyFactory>(out var sf) ? sf : null;
                var opLogger = c.TryResolve<IOperationLogger>(out var ol) ? ol : null;
                var host = new LocalWorkloadHost(hostInfo, logger, progressWriter, strategyFactory, opLogger);
                // Self-registration with the registry. Together with SingleInstance and
                // AutoActivate, the host is registered exactly once, even if nothing ever resolves
                // IWorkloadHost.
                c.Resolve<IWorkloadHostRegistry>().Register(host);
                return host;
            })
            .As<IWorkloadHost>()
            .SingleInstance()
            .AutoActivate();
        
        builder.RegisterType<WorkloadManager>().As<IWorkloadManager>().SingleInstance();

        // Register CapabilityManager
        builder.RegisterType<CapabilityManager>()
            .As<ICapabilityManager>()
            .SingleInstance();
    }

    /// <summary>
    /// Detect local host information.
    /// Full hardware detection (RAM + GPU) is delegated to IHostHardwareCapabilitiesRetrievalSolution
    /// when that service is registered by the Knowledge module. Once registered, detection
    /// runs synchronously via .GetAwaiter().GetResult() because this is a DI factory delegate;
    /// the local host is auto-activated, so this happens when the container is built.
    /// Falls back to OS, architecture and hostname only if the solution is not registered or fails.
    /// </summary>
    private static HostInfo DetectHostInfo(IComponentContext c)
    {
        // These labels must match the exact strings the definitions compare against, for example
        // "macOS" in AIInferenceWorkloadDefinition.
        var os     = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)     ? "macOS"
                  : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)   ? "Linux"
                  : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "Windows"
                  : "Unknown";
        // The enum name, for example "Arm64" or "X64", is compared verbatim against
        // SupportedArchitectures.
        var arch   = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();

        var info = new HostInfo
        {
            Hostname = Environment.MachineName,
            OS = os,
            Architecture = arch
        };

        // Try to load hardware capabilities from Knowledge module if available
        // Hardware detection - resolve from DI using service location
        if (c.TryResolve<IHostHardwareCapabilitiesRetrievalSolution>(out var hwSolution))
        {
            try
            {
                // Blocking wait inside a synchronous factory delegate. Any exception falls through
                // to the empty catch, leaving RAM and GPU fields at their defaults.
                var hwResult = hwSolution.Apply().GetAwaiter().GetResult();
                // A null result also leaves the hardware fields at their defaults.
                if (hwResult.Result is not null)
                {
                    info.AvailableRamMB = hwResult.Result.TotalRamMB;
                    info.HasGpu = hwResult.Result.HasGpu;
                    info.GpuDescription = hwResult.Result.GpuModel;
                }
            }
            catch
            {
                // Hardware detection failed - continue with unknown values
            }
        }

        return info;
    }
}
