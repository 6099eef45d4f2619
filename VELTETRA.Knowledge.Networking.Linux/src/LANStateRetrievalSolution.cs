/*
 * Reports the wired LAN state of a Linux host by running shell commands through the injected
 * VirtualCli and parsing their text output. Apply first asks the supported-network-types solution
 * whether Ethernet is possible. It then picks the first ethernet device that nmcli lists and that
 * ip reports as "state UP". Only when such a device exists does it run one query per field and two
 * ping probes, filling a LANState in that order. The gateway probe reads the Gateway value set
 * earlier, so that step must stay after GetGateway.
 */
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Networking.State.DTOs;
using VELTETRA.Utils.Cli;
using System.Text.RegularExpressions;

namespace VELTETRA.Knowledge.Networking.Linux;

public class LANStateRetrievalSolution : ComplexStateRetrievalSolution<LANState>, ILANStateRetrievalSolution
{
	private readonly VirtualCli _virtualCli;
    private readonly ComplexStateRetrievalSolution<VELTETRA.Networking.Capabilities.DTOs.SupportedNetworkTypes> _supportedNetworkTypesRetrievalSolution;

	public override string ApplicabilityScope => "Linux";

	public override string SubjectIdentifier => "ethernet, lan";

    public LANStateRetrievalSolution(
	    VirtualCli virtualCli, 
	    ComplexStateRetrievalSolution<VELTETRA.Networking.Capabilities.DTOs.SupportedNetworkTypes> supportedNetworkTypesRetrievalSolution)
	{
		this._virtualCli = virtualCli;
		this._supportedNetworkTypesRetrievalSolution = supportedNetworkTypesRetrievalSolution;
	}

    /// <summary>
    /// Only FindFirstConnectedInterface creates this, always with IsConnected true; a device that
    /// is not up yields null instead.
    /// </summary>
    private class EthernetInterface
    {
	    public required string Name { get; set; }

	    public bool IsConnected { get; set; }
    }

    /// <summary>
    /// Returns an empty list when nmcli fails. Each output line is split on runs of spaces, and its
    /// first column is kept when the second column is exactly "ethernet".
    /// </summary>
    private async Task<List<string>> GetEthernetInterfaceNames()
    {
        List<string> interfaces = new();
        string cmd = "nmcli device status";
        
        var result = await _virtualCli.ExecuteCommand(cmd, String.Empty, useShell: true);

        if (result.Status != VELTETRA.Common.OperationResultStatus.Success)
            return interfaces;

        var lines = result.StandardOutput.Split('\n');
        foreach (var line in lines)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1 && parts[1] == "ethernet")
            {
                interfaces.Add(parts[0]);
            }
        }

        return interfaces;
    }

    /// <summary>
    /// Checks devices in nmcli's order and stops at the first whose ip link output contains "state
    /// UP". A failed ip command moves on to the next device, and no match yields null.
    /// </summary>
    private async Task<EthernetInterface?> FindFirstConnectedInterface()
    {
        var interfaces = await GetEthernetInterfaceNames();
        foreach (var interfaceName in interfaces)
        {
            var stateResult = await _virtualCli.ExecuteCommand(
                $"ip link show {interfaceName}",
                String.Empty, useShell: true);

            if (stateResult.Status == VELTETRA.Common.OperationResultStatus.Success 
                && stateResult.StandardOutput.Contains("state UP"))
            {
                return new EthernetInterface { Name = interfaceName, IsConnected = true };
            }
        }

        return null;
    }

    private async Task<bool> IsDHCPEnabled(string interfaceName)
    {
        var result = await _virtualCli.ExecuteCommand(
            $"nmcli device show {interfaceName}",
            String.Empty, useShell: true);
        // The command status is not checked. True requires both a first IPv4 address entry and a
        // DHCP4 option entry in the device details.
        return result.StandardOutput.Contains("IP4.ADDRESS[1]:") && result.StandardOutput.Contains("DHCP4.OPTION");
    }

    private async Task<string> GetIPVersion(string interfaceName)
    {
        var result = await _virtualCli.ExecuteCommand(
            $"ip addr show {interfaceName}",
            String.Empty, useShell: true);
        // IPv4 wins whenever any "inet " line exists. "inet6 " alone yields "IPv6", and neither
        // yields an empty string.
        return result.StandardOutput.Contains("inet ") ? "IPv4" : 
               result.StandardOutput.Contains("inet6 ") ? "IPv6" : "";
    }

    private async Task<string> GetIPAddress(string interfaceName)
    {
        var result = await _virtualCli.ExecuteCommand(
            $"ip addr show {interfaceName}",
            String.Empty, useShell: true);
        // Takes the first dotted IPv4 address after "inet" and drops the prefix length; no match
        // gives an empty string.
        var match = Regex.Match(result.StandardOutput, @"inet\s+(\d+\.\d+\.\d+\.\d+)");
        return match.Success ? match.Groups[1].Value : String.Empty;
    }

    private async Task<string> GetSubnetMask(string interfaceName)
    {
        var result = await _virtualCli.ExecuteCommand(
            $"ip addr show {interfaceName}",
            String.Empty, useShell: true);
        var match = Regex.Match(result.StandardOutput, @"inet\s+\d+\.\d+\.\d+\.\d+/(\d+)");
        if (!match.Success)
            return String.Empty;

        var cidr = Int32.Parse(match.Groups[1].Value);
        // The prefix length becomes a dotted mask: /24 gives 0xffffffff << 8 = 0xffffff00, printed
        // as 255.255.255.0. /0 is special-cased because C# masks a uint shift count to five bits,
        // so a shift by 32 would leave all ones.
        var mask = cidr == 0 ? 0u : 0xffffffff << (32 - cidr);
        return $"{(mask >> 24) & 0xff}.{(mask >> 16) & 0xff}.{(mask >> 8) & 0xff}.{mask & 0xff}";
    }

    private async Task<string> GetGateway(string interfaceName)
    {
        var result = await _virtualCli.ExecuteCommand(
            $"ip route show default dev {interfaceName}",
            String.Empty, useShell: true);
        // Only the first default route with a dotted IPv4 next hop is read; none gives an empty
        // string.
        var match = Regex.Match(result.StandardOutput, @"default via (\d+\.\d+\.\d+\.\d+)");
        return match.Success ? match.Groups[1].Value : String.Empty;
    }

    /// <summary>
    /// Walks resolvectl output. A line holding "Link" and the device name in parentheses opens that
    /// device's section, the first IPv4 "Current DNS Server" inside it is returned, and a blank
    /// line ends the search.
    /// </summary>
    private async Task<string> GetNameServer(string interfaceName)
    {
        var result = await _virtualCli.ExecuteCommand(
            $"resolvectl status",
            String.Empty, useShell: true);
        if (result.Status != VELTETRA.Common.OperationResultStatus.Success)
            return String.Empty;

        var lines = result.StandardOutput.Split('\n');
        bool foundInterface = false;
        foreach (var line in lines)
        {
            if (line.Contains("Link") && line.Contains($"({interfaceName})"))
            {
                foundInterface = true;
            }
            else if (foundInterface && line.Trim().StartsWith("Current DNS Server:"))
            {
                var match = Regex.Match(line, @"Current DNS Server:\s*(\d+\.\d+\.\d+\.\d+)");
                if (match.Success)
                    return match.Groups[1].Value;
            }
            else if (foundInterface && String.IsNullOrWhiteSpace(line))
            {
                break; // End of interface section
            }
        }
        return String.Empty;
    }

    /// <summary>
    /// An empty gateway returns false without running ping. Otherwise one echo request with a
    /// one-second wait is sent, and a successful command counts as reachable.
    /// </summary>
    private async Task<bool> CheckGatewayAccess(string gateway)
    {
        if (String.IsNullOrEmpty(gateway))
            return false;
        var result = await _virtualCli.ExecuteCommand(
            $"ping -c 1 -W 1 {gateway}",
            String.Empty, useShell: true);
        return result.Status == VELTETRA.Common.OperationResultStatus.Success;
	}

    /// <summary>
    /// Uses the same single ping, sent to a fixed public address without naming the interface.
    /// </summary>
    private async Task<bool> CheckInternetAccess()
	{
		var result = await _virtualCli.ExecuteCommand(
			$"ping -c 1 -W 1 8.8.8.8",
			String.Empty, useShell: true);
		return result.Status == VELTETRA.Common.OperationResultStatus.Success;
	}

	public override async Task<KnowledgeSolutionApplicationResult<LANState>> Apply(string[] parameters, CancellationToken ct = default)
	{
        // Throws NotSupportedException before any command runs when the device is not Ethernet
        // capable.
        VELTETRA.Networking.Capabilities.DTOs.SupportedNetworkTypes supportedNetworkTypesResult =
            (await _supportedNetworkTypesRetrievalSolution.Apply(ct)).Result;
        if (!supportedNetworkTypesResult.IsEthernetCapable)
            throw new System.NotSupportedException("Ethernet isn't supported on this device.");

        var connectedInterface = await FindFirstConnectedInterface();
		// IsConnected comes from whether a device was found; the other fields are filled only
		// inside the branch.
		var state = new LANState(connectedInterface is not null);
		if (state.IsConnected)
		{
			state.IsDHCPAvailabe = await IsDHCPEnabled(connectedInterface.Name);
			state.IPVersion = await GetIPVersion(connectedInterface.Name);
			state.IPAddress = await GetIPAddress(connectedInterface.Name);
			state.Gateway = await GetGateway(connectedInterface.Name);
			state.NameServer = await GetNameServer(connectedInterface.Name);
			state.SubnetMask = await GetSubnetMask(connectedInterface.Name);
			state.GatewayLink = await CheckGatewayAccess(state.Gateway);
			state.InternetAvailable = await CheckInternetAccess();
		}
		// Status is Success whenever no exception escapes, even when no device was connected.
		return new KnowledgeSolutionApplicationResult<LANState>(
			VELTETRA.Common.OperationResultStatus.Success, 
			state, 
			null
		);
	}

	/// <summary>
	/// Both shorter overloads funnel into the array overload, passing the single value or an empty
	/// array.
	/// </summary>
	public override Task<KnowledgeSolutionApplicationResult<LANState>> Apply(string parameter, CancellationToken ct = default)
	{
		return Apply([parameter], ct);
	}
	public override Task<KnowledgeSolutionApplicationResult<LANState>> Apply(CancellationToken ct = default)
	{
		return Apply(Array.Empty<string>(), ct);
	}
}
