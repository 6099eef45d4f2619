namespace VELTETRA.Workloads.Paths;

/// <summary>
/// Single source of truth for where workloads live on disk.
///
/// VELTETRA runs as root (Linux) / Administrator (Windows), so workloads belong
/// under the elevated install root instead of a per-user <c>~/.veltetra/workloads</c>.
/// That keeps the install package and one-click-install flows independent of
/// any user's home directory and matches the runtime layout used by the
/// non-interactive service.
///
/// If the host process is somehow not elevated (e.g. a developer's local dev
/// run), <see cref="Root"/> falls back to the legacy per-user location so the
/// process doesn't fail outright with a permission error at the first install.
/// </summary>
public static class WorkloadPaths
{
    /// <summary>
    /// Parent directory that holds every workload's working tree, log file,
    /// and identity bundle. Each individual workload lives at
    /// <c>{Root}/{workloadId}/</c>.
    ///
    /// When the process is privileged (elevated to Administrator on Windows,
    /// effective UID 0 on POSIX) this is <c>/var/veltetra/workloads</c>;
    /// otherwise it is <see cref="LegacyUserHomeRoot"/>.
    /// </summary>
    public static string Root
    {
        get
        {
            if (Environment.IsPrivilegedProcess)
                return "/var/veltetra/workloads";

            return LegacyUserHomeRoot;
        }
    }

    /// <summary>Absolute path to a workload's own directory.</summary>
    public static string ForWorkload(string workloadId) =>
        Path.Combine(Root, workloadId);

    /// <summary>
    /// Absolute path to a workload's persisted identity bundle. Lives at the
    /// workload-directory root (not under <c>work/</c>) so wipes of the
    /// working tree preserve it.
    /// </summary>
    public static string IdentityFile(string workloadId) =>
        Path.Combine(ForWorkload(workloadId), ".identity");

    /// <summary>
    /// Per-user fallback used only when VELTETRA itself isn't elevated. Kept here
    /// so other code paths can ask for it explicitly (e.g. migration of
    /// data left behind by older versions, integration tests).
    /// </summary>
    public static string LegacyUserHomeRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".veltetra", "workloads");
}
