/*
 * Builds a HostHardwareCapabilities snapshot of a Linux host by running shell commands through
 * VirtualCli and parsing their text output. The architecture comes from the .NET runtime. RAM,
 * core count, CPU model and GPU then come in sequence from /proc/meminfo, nproc, /proc/cpuinfo and
 * lspci. Each probe stands alone: a non-zero exit code or unparsable output leaves that field at
 * its default, and the method still reports Success. The single-string and parameterless overloads
 * both route into the array overload, which does not read its parameters.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Common.DTOs;
using VELTETRA.Logging;
using VELTETRA.Logging.Operations;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.OperatingSystems.Linux;

public class HostHardwareCapabilitiesRetrievalSolution : ComplexStateRetrievalSolution<HostHardwareCapabilities>,
    IHostHardwareCapabilitiesRetrievalSolution
{
    private readonly VirtualCli _virtualCli;
    private readonly ILogger<HostHardwareCapabilitiesRetrievalSolution> _logger;

    public override string ApplicabilityScope => "Linux";

    public override string SubjectIdentifier => "host-hardware-capabilities";

    /// <summary>
    /// Prefixes the debug summary line so entries from this solution can be told apart in logs.
    /// </summary>
    public string LogAlias => "Hardware Caps (Linux)";

    public HostHardwareCapabilitiesRetrievalSolution(
        VirtualCli virtualCli,
        ILogger<HostHardwareCapabilitiesRetrievalSolution> logger)
    {
        _virtualCli = virtualCli;
        _logger = logger;
    }

    public override async Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>> Apply(string[] parameters,
        CancellationToken ct = default)
    {
        // The scope is disposed by the using declaration when the method returns, so it covers
        // every command run below.
        using var opScope = OperationContext.BeginScope("HostHardwareCapabilitiesRetrieval");

        // Taken from the runtime rather than a command, so Architecture is filled even if every
        // probe below fails.
        var caps = new HostHardwareCapabilities
        {
            Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()
        };

        // Query total RAM from /proc/meminfo
        var memResult = await _virtualCli.ExecuteCommand("cat", "/proc/meminfo", false, false);
        if (memResult.ExitCode == 0)
        {
            var lines = memResult.StandardOutput.Split('\n');
            foreach (var line in lines)
            {
                if (line.StartsWith("MemTotal:", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "MemTotal:       16318412 kB" splits into ["MemTotal:", "16318412",
                    // "kB"], and parts[1] is parsed as kB; 16318412 / 1024 gives 15935 MB because
                    // integer division truncates.
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && long.TryParse(parts[1], out var memKb))
                    {
                        caps.TotalRamMB = memKb / 1024;
                        caps.AvailableRamMB = caps.TotalRamMB; // simplified
                    }

                    // Stops at the first MemTotal line even if its number failed to parse, leaving
                    // both RAM fields at their defaults.
                    break;
                }
            }
        }

        // Query CPU cores via nproc
        var cpuResult = await _virtualCli.ExecuteCommand("nproc", "", false, false);
        // On a non-zero exit or non-numeric output CpuCores keeps its default.
        if (cpuResult.ExitCode == 0 && int.TryParse(cpuResult.StandardOutput.Trim(), out var cores))
        {
            caps.CpuCores = cores;
        }

        // Query CPU model from /proc/cpuinfo
        var cpuModelResult = await _virtualCli.ExecuteCommand("cat", "/proc/cpuinfo", false, false);
        if (cpuModelResult.ExitCode == 0)
        {
            var cpuLines = cpuModelResult.StandardOutput.Split('\n');
            foreach (var line in cpuLines)
            {
                // /proc/cpuinfo repeats "model name" once per logical CPU, and the first such line
                // with a colon wins; "model name\t: Example CPU 3.0GHz" yields "Example CPU
                // 3.0GHz".
                if (line.StartsWith("model name", StringComparison.OrdinalIgnoreCase))
                {
                    var colonIdx = line.IndexOf(':');
                    if (colonIdx >= 0)
                    {
                        caps.CpuModel = line.Substring(colonIdx + 1).Trim();
                        break;
                    }
                }
            }
        }

        // Query GPU via lspci
        var gpuResult = await _virtualCli.ExecuteCommand("lspci", "", false, false);
        if (gpuResult.ExitCode == 0)
        {
            var gpuLines = gpuResult.StandardOutput.Split('\n');
            foreach (var line in gpuLines)
            {
                // The first line matching either marker sets HasGpu and ends the scan, so with
                // several adapters only the first one listed is reported.
                if (line.Contains("VGA", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("3D controller", StringComparison.OrdinalIgnoreCase))
                {
                    caps.HasGpu = true;
                    // Searching for ": " skips the bus address colon: in "00:02.0 VGA compatible
                    // controller: Example Graphics" the match is after "controller", the substring
                    // starts with a space, and Trim leaves "Example Graphics".
                    var colonIdx = line.IndexOf(": ");
                    if (colonIdx >= 0)
                    {
                        // Without ": " in the line HasGpu is still true but GpuModel stays unset,
                        // which the debug line shows as "none".
                        caps.GpuModel = line.Substring(colonIdx + 1).Trim();
                    }

                    break;
                }
            }
        }

        // The IsEnabled guard avoids boxing and building the argument array when debug logging is
        // off.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("[{LogAlias}] RAM={RamMB}MB, CPU={CpuModel} ({Cores} cores), GPU={GpuModel}",
                LogAlias, caps.TotalRamMB, caps.CpuModel, caps.CpuCores, caps.GpuModel ?? "none");
        }

        // Success is returned whatever the probes found, so callers must check fields for defaults
        // themselves.
        return new KnowledgeSolutionApplicationResult<HostHardwareCapabilities>(
            OperationResultStatus.Success, caps);
    }

    /// <summary>
    /// The given parameter is dropped; the array overload gets an empty array.
    /// </summary>
    public override Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>> Apply(string parameter,
        CancellationToken ct = default) =>
        Apply(Array.Empty<string>(), ct);

    public override Task<KnowledgeSolutionApplicationResult<HostHardwareCapabilities>> Apply(
        CancellationToken ct = default) =>
        Apply(Array.Empty<string>(), ct);
}
