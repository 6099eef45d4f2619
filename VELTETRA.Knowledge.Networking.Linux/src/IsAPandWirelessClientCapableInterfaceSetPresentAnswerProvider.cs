/*
 * Looks for two differently named wireless interfaces, one on a radio that supports AP mode and
 * another that is in managed mode or sits on a radio that supports it. After the shared AP-mode
 * gate, it lists interface names with iw dev, then runs up to three shell commands for each name
 * and sorts the name into an AP list, a managed list, or both. Finally it searches the two lists
 * for a pair with different names. Every interface name is single-quoted by QuoteForShell before
 * being placed into a shell command line.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Common;
using VELTETRA.Logging;
using VELTETRA.Utils.Cli;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Networking.Linux
{
    public class IsAPandWirelessClientCapableInterfaceSetPresentAnswerProvider : VELTETRA.Meta.IIsTrueAnswerProvider
    {
        private readonly VirtualCli _virtualCli;
        private readonly IsAPmodeCapableInterfacePresentAnswerProvider _isAPmodeCapableInterfacePresentAnswerProvider;
        public IsAPandWirelessClientCapableInterfaceSetPresentAnswerProvider(VirtualCli virtualCli, IsAPmodeCapableInterfacePresentAnswerProvider isAPmodeCapableInterfacePresentAnswerProvider)
        {
            _virtualCli = virtualCli;
            _isAPmodeCapableInterfacePresentAnswerProvider = isAPmodeCapableInterfacePresentAnswerProvider;
        }
        public async Task<bool> IsTrueAsync()
        {

            if (await _isAPmodeCapableInterfacePresentAnswerProvider.IsTrueAsync() == false)
            {
                return false;
            }
            // grep keeps the "Interface <name>" lines of iw dev and awk prints the second field,
            // giving one interface name per line.
            var command = @"iw dev | grep Interface | awk '{print $2}'";
            var response = await _virtualCli.ExecuteCommand(command, "", useShell: true).ConfigureAwait(false);
            // Splitting on both '\n' and '\r' with empty entries removed handles CRLF and a
            // trailing newline: "wlan0\nwlan1\n" gives ["wlan0", "wlan1"].
            string[] ifaces = response.StandardOutput.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
            // A distinct pair needs at least two names, so with zero or one interface this returns
            // before any per-interface command runs.
            if (ifaces.Length < 2)
            {
                return false;
            }
            List<string> apInterfaces = new List<string>();
            List<string> managedInterfaces = new List<string>();
            foreach (var iface in ifaces)
            {
                var quotedIface = QuoteForShell(iface);
                var ifaceCommand = @"iw dev " + quotedIface + " info";
                // This info output is kept for reading the current interface type below.
                var ifaceResponse = await _virtualCli.ExecuteCommand(ifaceCommand, "", useShell: true).ConfigureAwait(false);
                string ifaceresponse = ifaceResponse.StandardOutput;
                // The inner command reads the phy index from the wiphy line of iw dev info, then
                // the phy's info is searched in the 10 lines after "Supported interface modes:".
                // grep -q prints nothing, so the result Status is the only signal read.
                var apCheckCommand = @"iw phy#$(iw dev " + quotedIface + " info | grep wiphy | awk '{print $2}') info | grep -A10 'Supported interface modes:' | grep -q '\\* AP'";
                var apResult = await _virtualCli.ExecuteCommand(apCheckCommand, "", useShell: true).ConfigureAwait(false);
                if (apResult.Status == OperationResultStatus.Success)
                {
                    apInterfaces.Add(iface);
                }
                //[managed] Can this interface act as a client in managed mode?
                var interfaceTypeString = "";
                // iw dev info shows the current mode as, for example, "type managed", which yields
                // "managed"; with no type line the string stays "" and the phy check below
                // decides.
                var match = Regex.Match(ifaceresponse, @"type\s+(\w+)");
                if (match.Success)
                {
                    interfaceTypeString = match.Groups[1].Value;
                    
                }
                // An interface already in managed mode is counted without another command; any
                // other type, such as AP or monitor, is counted only if its radio lists managed
                // among its supported modes.
                if (interfaceTypeString.Equals("managed", StringComparison.OrdinalIgnoreCase))
                {
                    managedInterfaces.Add(iface);
                }
                else
                {
                    var managedCheckCommand = @"iw phy#$(iw dev " + quotedIface + " info | grep wiphy | awk '{print $2}') info | grep -A10 'Supported interface modes:' | grep -q '\\* managed'";
                    var managedResult = await _virtualCli.ExecuteCommand(managedCheckCommand, "", useShell: true).ConfigureAwait(false);
                    if (managedResult.Status == OperationResultStatus.Success)
                    {
                        managedInterfaces.Add(iface);
                    }
                }
            }
            // One interface can be in both lists, so the pair must differ by name. Example: AP
            // [wlan0] and managed [wlan0] give false; AP [wlan0] and managed [wlan0, wlan1] give
            // true through wlan1. Only names are compared, so two interfaces on the same phy also
            // qualify.
            foreach (var ap in apInterfaces)
            {
                foreach (var managed in managedInterfaces)
                {
                    if (ap != managed)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
        /// quote, reopen), so the shell sees the name as one literal word: a'b becomes 'a'\''b'.
        /// </summary>
        private static string QuoteForShell(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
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
                throw new NotImplementedException("Is AP and Client wireless interface present answer provider doesn't accept parameters.");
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
                throw new NotImplementedException("Is AP and Client wireless interface present answer provider doesn't accept parameters.");
            }
            return await IsTrueAsync();
        }
    }
}
