/*
 * Reports whether any wireless radio lists AP among its supported interface modes, using the
 * output of iw list. The iw package must be installed, which IsPackageInstalledAnswerProvider
 * checks first. Without it a PrerequisitesNotSatisfiedException is thrown, not false returned, and
 * the providers that call this as their first step pass the exception on to their callers.
 */
using VELTETRA.Common;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.SoftwarePackages;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Networking.Linux
{
    public class IsAPmodeCapableInterfacePresentAnswerProvider : VELTETRA.Meta.IIsTrueAnswerProvider
    {
        private readonly VirtualCli _virtualCli;
        private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;
        public IsAPmodeCapableInterfacePresentAnswerProvider(VirtualCli virtualCli, IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider)
        {
            _virtualCli = virtualCli;
            _isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
        }
        public async Task<bool> IsTrueAsync()
        {
            var packageName = "iw";
            // The package check runs first so that a missing tool is reported as an unmet
            // prerequisite and not read as empty output, which would give false.
            var isInstalled = await _isPackageInstalledAnswerProvider.IsTrueAsync(packageName);
            if (!isInstalled)
            {
                throw new PrerequisitesNotSatisfiedException("iw tool isn't installed, can't check if AP and Client capable interface is present.");
            }
            // Only the 10 lines after each "Supported interface modes" header are kept, one block
            // per radio.
            var command = @"iw list | grep 'Supported interface modes' -A 10";
            var response = await _virtualCli.ProcessCommandWithAPipe(command).ConfigureAwait(false);
            // With Multiline, ^ matches at the start of each line; the line must be a "*" bullet
            // followed by AP and then whitespace, '/' or line end, ignoring case. "* AP" and "*
            // AP/VLAN" match, "* APX" and "* P2P-GO" do not.
            bool apLineFound = Regex.IsMatch(response.StandardOutput, @"^\s*\*\s+AP(?:\s|/|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return apLineFound;
        }
        public async Task<bool> IsTrueAsync(System.Threading.CancellationToken ct = default)
        {
            return await IsTrueAsync();
        }
        /// <summary>
        /// A non-empty array throws; null or empty runs the check.
        /// </summary>
        public async Task<bool> IsTrueAsync(string[] parameters = null, System.Threading.CancellationToken ct = default)
        {
            if (parameters?.Length > 0)
            {
                throw new NotImplementedException("Is AP capable wireless interface present answer provider doesn't accept parameters.");
            }
            return await IsTrueAsync(ct);
        }
        /// <summary>
        /// Null or "" runs the check; any other string throws.
        /// </summary>
        public async Task<bool> IsTrueAsync(string parameter = null, System.Threading.CancellationToken ct = default)
        {
            if (!string.IsNullOrEmpty(parameter))
            {
                throw new NotImplementedException("Is AP capable wireless interface present answer provider doesn't accept parameters.");
            }
            return await IsTrueAsync();
        }
    }
}
