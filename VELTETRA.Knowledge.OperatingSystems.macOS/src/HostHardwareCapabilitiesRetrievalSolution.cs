/*
 * Builds a HostHardwareCapabilities snapshot for a macOS host by running sysctl queries through
 * VirtualCli and parsing their output. Apply runs the memory, core-count and CPU-brand queries one
 * after another and fills each field only when its command exits with 0 and its text parses, so a
 * failed query leaves that field at its default. The Apple Silicon GPU check reads the CPU model
 * set by the brand query, so it must run after that query. Any run that returns reports Success,
 * and the other two Apply overloads forward to the array overload with no parameters.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Common.DTOs;
using VELTETRA.Logging.Operations;
using VELTETRA.Utils.Cli;
using System.Runtime.InteropServices;

namespace VELTETRA.Knowledge.OperatingSystems.macOS;
/// <summary>
/// macOS host hardware capabilities retrieval solution.
/// Detects CPU, RAM, and iGPU (Apple Silicon) using sysctl.
/// </summary>
public class HostHardwareCapabilitiesRetrievalSolution : ComplexStateRetrievalSolution<HostHardwareCapabilities>, IHostHardwareCapabilitiesRetrievalSolution
{
    private readonly VirtualCli _virtualCli;
    private readonly ILogger<HostHardwareCapabilitiesRetrievalSolution> _logger;


    public override string ApplicabilityScope => "macOS";
    public override string SubjectIdentifier => "host-hardware-capabilities";
    public string LogAlias => "Hardware Caps (macOS)";


    public HostHardwareCapabilitiesRetrievalSolution(VirtualCli virtualCli, ILogger<HostHardwareCapabilitiesRetrievalSolution> logger)
    {
        _virtualCli = virtualCli;
        _logger = logger;
    }


    public override async Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>> Apply(string[] parameters, CancellationToken ct = default)
    {
        using var scope = OperationContext.BeginScope("HostHardwareCapabilitiesRetrieval");

        var caps = new HostHardwareCapabilities
        {
            Architecture = RuntimeInformation.OSArchitecture.ToString()
        };

        // 1. Total RAM via sysctl hw.memsize (bytes)
        var memResult = await _virtualCli.ExecuteCommand("sysctl", "-n hw.memsize");
        // Trimming removes the trailing newline before parsing, and a nonzero exit or non-numeric
        // text leaves both RAM fields unset.
        if (memResult.ExitCode == 0 && long.TryParse(memResult.StandardOutput.Trim(), out var memBytes))
        {
            // Integer division truncates, so 17179869184 bytes divided by 1048576 gives 16384 MB.
            caps.TotalRamMB = memBytes / (1024 * 1024);
            caps.AvailableRamMB = caps.TotalRamMB; // Available RAM is not read via sysctl, total is used instead
        }

        // 2. CPU cores via sysctl hw.ncpu
        var coreResult = await _virtualCli.ExecuteCommand("sysctl", "-n hw.ncpu");
        if (coreResult.ExitCode == 0 && int.TryParse(coreResult.StandardOutput.Trim(), out var cores))
        {
            caps.CpuCores = cores;
        }

        // 3. CPU model via machdep.cpu.brand_string
        var modelResult = await _virtualCli.ExecuteCommand("sysctl", "-n machdep.cpu.brand_string");
        // Only the exit code is checked here, so any output from a successful run becomes the
        // model, even if it is empty.
        if (modelResult.ExitCode == 0)
        {
            caps.CpuModel = modelResult.StandardOutput.Trim();
        }

        // 4. iGPU (Apple Silicon)
        if (RuntimeInformation.OSArchitecture == Architecture.Arm64 && caps.CpuModel.Contains("Apple", StringComparison.OrdinalIgnoreCase))
        {
            // This branch is reached only on Arm64 with a brand containing "Apple". The GPU shares
            // system memory, so its model is copied from the CPU string and no separate memory
            // size is set.
            caps.HasGpu = true;
            caps.IsUnifiedMemory = true;
            caps.GpuModel = caps.CpuModel;
            caps.GpuMemoryMB = null; // shared
        }

        // The guard skips building the log arguments when Debug logging is off.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("[{LogAlias}] RAM={RamMB}MB, CPU={CpuModel} ({Cores} cores), GPU={GpuModel}, Unified={Unified}",
                LogAlias, caps.TotalRamMB, caps.CpuModel, caps.CpuCores, caps.GpuModel ?? "none", caps.IsUnifiedMemory);
        }

        return new KnowledgeSolutionApplicationResult<HostHardwareCapabilities>(
            VELTETRA.Common.OperationResultStatus.Success,
            caps,
            null);
    }

    /// <summary>
    /// The single parameter is ignored.
    /// </summary>
    public override Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>> Apply(string parameter, CancellationToken ct = default)
        => Apply(Array.Empty<string>(), ct);

    public override Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>> Apply(CancellationToken ct = default)
        => Apply(Array.Empty<string>(), ct);
}
