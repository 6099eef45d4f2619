/*
 * Decides whether a single radio allows a managed-mode interface and an AP interface at the same
 * time, by reading the "valid interface combinations" section printed by iw list. The AP-mode
 * provider is asked first, so a system with no AP support returns false without running this
 * command, and a missing iw surfaces from that provider as an exception. The combination text is
 * scanned with a regular expression, and the set of modes captured next to the managed group is
 * searched for an exact "AP" entry.
 */
using VELTETRA.Utils.Cli;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Networking.Linux
{
    public class IsAPandWirelessClientCapableInterfacePresentAnswerProvider : VELTETRA.Meta.IIsTrueAnswerProvider
    {
        private readonly VirtualCli _virtualCli;
        private readonly IsAPmodeCapableInterfacePresentAnswerProvider _isAPmodeCapableInterfacePresentAnswerProvider;
        public IsAPandWirelessClientCapableInterfacePresentAnswerProvider(VirtualCli virtualCli, IsAPmodeCapableInterfacePresentAnswerProvider isAPmodeCapableInterfacePresentAnswerProvider)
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
            // grep keeps only the 10 lines after each header, so combination entries printed
            // further down are never examined.
            var command = @"iw list | grep 'valid interface combinations' -A 10";
            var Response = await _virtualCli.ProcessCommandWithAPipe(command).ConfigureAwait(false);
            string input = Response.StandardOutput;
            // Matches "#{ managed } <= 1", then lazily any text without a '*', then the next "#{
            // ... } <= 1" group, capturing its contents. Because the gap cannot contain '*', both
            // groups must sit in the same starred entry. Example: "* #{ managed } <= 1, #{ AP,
            // mesh point } <= 1, total <= 2" captures "AP, mesh point". Only the first such group
            // after managed is captured per match.
            Regex regex = new(@"#\{\s*managed\s*\}\s*<=\s*1[^*]*?#\{\s*([^}]+?)\s*\}\s*<=\s*1", RegexOptions.Singleline);
            foreach (Match match in regex.Matches(input))
            {
                if (match.Success)
                {
                    string setString = match.Groups[1].Value;  // The captured set
                    // Entries are split on commas and trimmed, then compared case-sensitively to
                    // "AP"; "AP, mesh point" gives ["AP", "mesh point"] and so true, while an
                    // entry such as "AP/VLAN" alone does not count.
                    if (setString.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                   .Select(s => s.Trim())
                                   .Contains("AP"))
                    {
                        return true;
                    }
                }
            }
            // Empty output, no matching entry, or no captured set containing AP all end here with
            // false.
            return false;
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
