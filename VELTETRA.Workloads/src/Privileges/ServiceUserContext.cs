using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Workloads.Privileges;

/// <summary>
/// Workload-side companion to the daemon's identity-drop entitlement.
///
/// When the daemon (running as root) constructs a workload container
/// — <c>EmbeddedContainer.DiscoverFromManifest</c>,
/// <c>EmbeddedContainer.DiscoverAll</c>, or <c>HttpContainer.DiscoverFromManifest</c> —
/// the resulting static file provider, chromaStore, adapter
/// manager, skill registries, etc. are all rooted at host paths under
/// <c>~/Library/Application Support/VELTETRA/</c> owned by the original user.
///
/// The daemon is responsible for <c>chown -R</c>'ing every workload-owned
/// directory to the <c>_veltetra</c> service user **before** the container
/// touches it.
///
/// This class exposes:
///   • <see cref="IsActive"/> — true when the daemon is running as root
///     on macOS. Used to gate behaviors that only make sense under root.
///   • <see cref="SpawnHelperPath"/> — the canonical helper path on the
///     production machine: <c>/usr/local/veltetra/current/veltetra-spawn</c>.
///   • <see cref="ServiceUserName"/> — the POSIX user name for logging.
/// </summary>
public static class ServiceUserContext
{
    public const string ServiceUserName = "_veltetra";
    public const string SpawnHelperPath = "/usr/local/veltetra/current/veltetra-spawn";

    /// <summary>
    /// True when the process is running as root on macOS and the privilege
    /// hand-off is meaningful. False on non-macOS platforms or when the
    /// process is not privileged.
    /// </summary>
    public static bool IsActive =>
        OperatingSystem.IsMacOS() && Environment.IsPrivilegedProcess;

    /// <summary>
    /// Transfer ownership of a directory tree to the <c>_veltetra</c>
    /// service user, so the workload can read/write it afterwards.
    /// No-op when the daemon is not running as root — in that case
    /// the directory is already owned by the workload's effective UID.
    /// </summary>
    public static void HandOffToServiceUser(string path, ILogger? logger = null)
    {
        if (!IsActive)
            return;

        if (string.IsNullOrEmpty(path))
            return;

        // No-op if nothing to chown — e.g. when a cached container
        // legitimately has no adapter directory, resource directory,
        // or TS runtime. Avoids surfacing spurious warnings from a
        // chown against a path that was never created.
        if (!File.Exists(path) && !Directory.Exists(path))
            return;

        try
        {
            // chown -R to the _veltetra service user. The daemon runs
            // as root here, so this succeeds without an extra sudoers entry.
            var startInfo = new ProcessStartInfo
            {
                FileName = "/usr/sbin/chown",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            startInfo.ArgumentList.Add("-R");
            startInfo.ArgumentList.Add($"{ServiceUserName}:{ServiceUserName}");
            startInfo.ArgumentList.Add(path);

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                logger?.LogWarning(
                    "Failed to start chown for {Path}; workload may not be able to read its own files",
                    path);
                return;
            }

            // Drain stderr while chown runs, so a long run of error lines cannot fill the pipe and block it.
            var stderrRead = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(5000))
            {
                logger?.LogWarning(
                    "chown -R {User}:{User} {Path} did not finish within 5s; killing",
                    ServiceUserName, ServiceUserName, path);
                try { process.Kill(entireProcessTree: true); } catch { /* best-effort */ }
                return;
            }

            if (process.ExitCode != 0)
            {
                var stderr = stderrRead.GetAwaiter().GetResult();
                logger?.LogWarning(
                    "chown -R {User}:{User} {Path} failed (exit={Exit}): {Err}",
                    ServiceUserName, ServiceUserName, path, process.ExitCode, stderr);
            }
        }
        catch (Exception e)
        {
            logger?.LogWarning(e,
                "Hand-off of {Path} to {User} threw; workload may hit EACCES on first read",
                path, ServiceUserName);
        }
    }
}
