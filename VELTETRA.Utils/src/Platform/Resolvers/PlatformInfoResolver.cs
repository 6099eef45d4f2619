/*
 * Detects the current operating system and whether a graphical desktop is present, and caches the
 * resulting PlatformInfo in the resolver instance. The OS comes from RuntimeInformation checks.
 * The GUI flag is true on macOS and, on Linux, when listing /usr/share/xsessions/ prints anything.
 * Every ResolveAsync overload routes to the token version, which computes once and returns the
 * stored object afterwards.
 */
using System.Runtime.InteropServices;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.Platform.DataObjects;
using CliWrap;
using System.Diagnostics;

namespace VELTETRA.Utils.Platform.Resolvers
{
    public class PlatformInfoResolver : IArtifactResolver<PlatformInfo>
    {
        /// <summary>
        /// Null until the first resolve; afterwards it holds the one PlatformInfo returned to every
        /// caller.
        /// </summary>
        private PlatformInfo? _platformInfo;
        private readonly VirtualCli _virtualCli;

        public PlatformInfoResolver(VirtualCli virtualCli)
        {
            _virtualCli = virtualCli;
            _platformInfo = null;
        }

        public Task<PlatformInfo> ResolveAsync()
        {
            return ResolveAsync(CancellationToken.None);
        }

        public async Task<PlatformInfo> ResolveAsync(CancellationToken ct)
        {
            // Only the first call runs detection and its ls command; later calls get the stored
            // result whatever their arguments.
            if (_platformInfo == null)
            {
                _platformInfo = await AcquirePlatformInfo(ct);
            }
            return _platformInfo;
        }

        public Task<PlatformInfo> ResolveAsync(string[]? parameters, CancellationToken ct = default)
        {
            return ResolveAsync(ct);
        }

        public Task<PlatformInfo> ResolveAsync(string parameter, CancellationToken ct = default)
        {
            return ResolveAsync(ct);
        }

        private async Task<PlatformInfo> AcquirePlatformInfo(CancellationToken ct)
        {
            var os = GetCurrentOS();
            return new PlatformInfo(os, await HasGUIAsync());
        }

        private bool IsWin()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        private bool IsMac()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        private bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }

        /// <summary>
        /// The checks run in sequence and each match overwrites the one before, so if more than one
        /// reported true the last, Linux, would win. No match leaves OS.Undefined.
        /// </summary>
        private OS GetCurrentOS()
        {
            OS os = OS.Undefined;
            if (IsWin())
            {
                os = OS.Windows;
            }
            if (IsMac())
            {
                os = OS.macOS;
            }
            if (IsLinux())
            {
                os = OS.Linux;
            }
            return os;
        }

        /// <summary>
        /// Windows, and any OS other than macOS or Linux, gives false: IsMac sets the starting
        /// value and only the Linux branch can raise it.
        /// </summary>
        private async Task<bool> HasGUIAsync()
        {
            bool result = IsMac();
            if(!IsWin() && IsLinux())
            {
                var xServerSessionsResult = await _virtualCli.ExecuteCommand("ls", "/usr/share/xsessions/");
                // Any output from listing the session directory counts as a graphical session
                // being installed; empty output leaves the result as it was.
                if (!String.IsNullOrEmpty(xServerSessionsResult.StandardOutput))
                {
                    result = true;
                }
            }

            return result;
        }

        private string Bash(string cmd)
        {
            var escapedArgs = cmd.Replace("\"", "\\\"");

            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{escapedArgs}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
            process.Start();
            var result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return result;
        }
    }
}
