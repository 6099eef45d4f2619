using System.Collections.Generic;

namespace VELTETRA.Workloads.Capabilities;

/// <summary>
/// A single stage in a capability's installation plan.
///
/// Each stage runs without elevation. Stages whose command requires a UAC prompt
/// prefix themselves with "uac:" — the UAC daemon detects the prefix and pauses
/// until the operator clicks Continue in the Fact Pad console.
///
/// Two stage types:
///   delegate  — IWorkloadActionProvisioner interface method (no subprocess)
///   process   — subprocess via IProcessService
/// </summary>
public class InstallStageSpec
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Stage type:
    ///   "delegate"   — IWorkloadActionProvisioner method (no subprocess)
    ///   "process"    — subprocess via IProcessService
    ///   "download"   — resolve, download, verify, and install a workload component
    ///   "open-folder" — open a repo-relative local directory for operator access
    /// </summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// For "process": full command line, including "uac:" prefix for stages that
    ///                 require elevation (e.g. "uac:cargo install --locked ...").
    /// </summary>
    public string Command { get; set; } = string.Empty;
    /// <summary>Optional process arguments used by structured concrete providers instead of shell parsing.</summary>
    public string? Arguments { get; set; }
    /// <summary>True when a process stage should stream local stdout/stderr into InstallProgress.</summary>
    public bool StreamProgress { get; set; }
    /// <summary>Expected duration used for process progress estimates. Zero keeps the process activity-driven.</summary>
    public int EstimatedSeconds { get; set; }
    /// <summary>Optional well-known workload component ID used by strategy adapters.</summary>
    public string? ComponentId { get; set; }
    /// <summary>Optional repo-relative path for open-folder stages.</summary>
    public string? TargetPath { get; set; }
    /// <summary>Optional strategy hints for workload-defined downloads.</summary>
    public Dictionary<string, string>? DownloadHints { get; set; }
}
