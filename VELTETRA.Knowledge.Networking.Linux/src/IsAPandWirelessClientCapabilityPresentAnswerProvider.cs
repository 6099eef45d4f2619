/*
 * Answers whether this machine can run a wireless access point and a wireless client at the same
 * time, by chaining three other answer providers. It first requires that some radio supports AP
 * mode. It then accepts either one radio whose iw combination list allows a managed interface next
 * to an AP interface, or two differently named interfaces, one AP-capable and one managed-capable.
 * Both of those later providers run the AP-mode check again before their own work, so one call can
 * query iw several times.
 */
using VELTETRA.Utils.Cli;
using System;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Networking.Linux
{
    public class IsAPandWirelessClientCapabilityPresentAnswerProvider : VELTETRA.Meta.IIsTrueAnswerProvider
    {
        private readonly VirtualCli _virtualCli;
        private readonly IsAPmodeCapableInterfacePresentAnswerProvider _isAPmodeCapableInterfacePresentAnswerProvider;
        private readonly IsAPandWirelessClientCapableInterfacePresentAnswerProvider _isAPandWirelessClientCapableInterfacePresentAnswerProvider;
        private readonly IsAPandWirelessClientCapableInterfaceSetPresentAnswerProvider _isAPandWirelessClientCapableInterfaceSetPresentAnswerProvider;

        public IsAPandWirelessClientCapabilityPresentAnswerProvider(VirtualCli virtualCli, IsAPmodeCapableInterfacePresentAnswerProvider isAPmodeCapableInterfacePresentAnswerProvider, IsAPandWirelessClientCapableInterfacePresentAnswerProvider isAPandWirelessClientCapableInterfacePresentAnswerProvider, IsAPandWirelessClientCapableInterfaceSetPresentAnswerProvider isAPandWirelessClientCapableInterfaceSetPresentAnswerProvider)
        {
            _virtualCli = virtualCli;
            _isAPmodeCapableInterfacePresentAnswerProvider = isAPmodeCapableInterfacePresentAnswerProvider;
            _isAPandWirelessClientCapableInterfacePresentAnswerProvider = isAPandWirelessClientCapableInterfacePresentAnswerProvider;
            _isAPandWirelessClientCapableInterfaceSetPresentAnswerProvider = isAPandWirelessClientCapableInterfaceSetPresentAnswerProvider;
        }

        /// <summary>
        /// Checks run cheapest first and stop at the first decision: no AP mode gives false at
        /// once, and the per-interface set check, which runs several shell commands for each
        /// interface, runs only when the single-interface combination check finds nothing. A
        /// PrerequisitesNotSatisfiedException raised by the AP-mode check when iw is missing is not
        /// caught here and reaches the caller.
        /// </summary>
        public async Task<bool> IsTrueAsync()
        {
            if (await _isAPmodeCapableInterfacePresentAnswerProvider.IsTrueAsync() == false)
            {
                return false;
            }
            if (await _isAPandWirelessClientCapableInterfacePresentAnswerProvider.IsTrueAsync())
            {
                return true;
            }
            if (await _isAPandWirelessClientCapableInterfaceSetPresentAnswerProvider.IsTrueAsync())
            {
                return true;
            }
            return  false;
        }
        /// <summary>
        /// A call with no arguments binds to the parameterless overload above, because C# prefers
        /// the candidate that omits no optional parameters; this overload runs the same check.
        /// </summary>
        public async Task<bool> IsTrueAsync(System.Threading.CancellationToken ct = default)
        {
            return await IsTrueAsync();
        }
        /// <summary>
        /// A null or empty array falls through to the check; any array with at least one element,
        /// for example ["x"], throws NotImplementedException before anything runs.
        /// </summary>
        public async Task<bool> IsTrueAsync(string[] parameters = null, System.Threading.CancellationToken ct = default)
        {
            if(parameters?.Length > 0)
            {
                throw new NotImplementedException("Is AP and wireless client capability present answer provider doesn't accept parameters.");
            }
            return await IsTrueAsync(ct);
        }
        /// <summary>
        /// Null and "" are both treated as no parameter; any other string throws before the check
        /// runs.
        /// </summary>
        public async Task<bool> IsTrueAsync(string parameter = null, System.Threading.CancellationToken ct = default)
        {
            if (!string.IsNullOrEmpty(parameter))
            {
                throw new NotImplementedException("Is AP and wireless client capability present answer provider doesn't accept parameters");
            }
            return await IsTrueAsync();
        }
    }
}
