using System.Collections.Generic;
using System.Security.Cryptography;

namespace VELTETRA.Workloads.Downloads;

/// <summary>
/// Describes a single artifact (model weights, binary asset, archive) that needs to
/// be downloaded as part of a workload install stage.
/// </summary>
public class WorkloadComponentDownloadRequest
{
    /// <summary>
    /// Logical component identifier from the capability manifest, e.g. "model-weights-embedded-base".
    /// Must match <c>WorkloadComponentSpec.ComponentId</c> in the manifest so the strategy can
    /// look up the <see cref="WorkloadComponentSpec"/> if needed.
    /// </summary>
    public string ComponentId { get; set; } = string.Empty;

    /// <summary>
    /// Destination directory on the local (or SSH remote) filesystem where the downloaded
    /// files should land.  The strategy is responsible for creating this directory if it
    /// does not exist.
    /// </summary>
    public string TargetDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable name of the install stage that triggered this download, e.g. "Download training DNA".
    /// Used in log messages and progress reporting.
    /// </summary>
    public string StageName { get; set; } = string.Empty;

    /// <summary>
    /// Stage identifier from the manifest, e.g. "download-training-dna".
    /// Used for structured logging so log lines can be correlated with specific manifest stages.
    /// </summary>
    public string StageId { get; set; } = string.Empty;

    /// <summary>
    /// Strategy-specific overrides forwarded from the install stage's <c>DownloadHints</c>.
    /// Keys are defined by convention between the call site and the strategy.
    /// Examples: <c>hfRepo</c>, <c>dnaVersion</c>.
    /// </summary>
    public Dictionary<string, string> StrategyHints { get; set; } = new();

    /// <summary>
    /// 1-based step counter so the UI can show "Step 3 of 7 — Download training DNA".
    /// Zero means the step number is unknown (e.g. for direct API calls outside the stage loop).
    /// </summary>
    public int CurrentStep { get; set; }

    /// <summary>
    /// Total number of download steps in the install plan.
    /// Zero means unknown.
    /// </summary>
    public int TotalSteps { get; set; }
}
