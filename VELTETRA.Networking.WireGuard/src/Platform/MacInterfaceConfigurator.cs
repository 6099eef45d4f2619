/*
 * Does the same three steps on macOS with ifconfig and route: it assigns the inner address, brings
 * the interface up and adds a /32 host route to the peer, stopping at the first command that
 * fails.
 */
using Microsoft.Extensions.Logging;

namespace VELTETRA.Networking.WireGuard.Platform;

/// <summary>
///     macOS: configures the (utun) interface with ifconfig and route.
/// </summary>
public class MacInterfaceConfigurator : IPlatformInterfaceConfigurator
{
    private readonly ILogger<MacInterfaceConfigurator> _logger;

    public MacInterfaceConfigurator(ILogger<MacInterfaceConfigurator> logger)
    {
        _logger = logger;
    }

    public async Task ConfigureAsync(string interfaceName, string innerIp, string innerSubnetCidr, string peerInnerIp, CancellationToken ct)
    {
        var prefixLength = innerSubnetCidr[(innerSubnetCidr.IndexOf('/') + 1)..];
        // Passes innerIp twice, once with its prefix as the address and once as the destination
        // operand, then "alias" so the address is added to the interface.
        await InterfaceCommand.RunAsync(_logger, "ifconfig", [interfaceName, "inet", $"{innerIp}/{prefixLength}", innerIp, "alias"], ct);
        await InterfaceCommand.RunAsync(_logger, "ifconfig", [interfaceName, "up"], ct);
        await InterfaceCommand.RunAsync(_logger, "route", ["-q", "-n", "add", "-inet", $"{peerInnerIp}/32", "-interface", interfaceName], ct);
    }
}
