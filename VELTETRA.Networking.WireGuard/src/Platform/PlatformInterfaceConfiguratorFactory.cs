/*
 * Picks the interface configurator by checking the running OS at call time, Linux first and then
 * macOS; any other system, Windows included, gets a PlatformNotSupportedException that names the
 * OS description.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Networking.WireGuard.Platform;

/// <summary>
///     Creates the IPlatformInterfaceConfigurator for the current OS.
/// </summary>
public static class PlatformInterfaceConfiguratorFactory
{
    /// <summary>
    /// Each call returns a new configurator with its own logger.
    /// </summary>
    public static IPlatformInterfaceConfigurator Create(ILoggerFactory loggerFactory)
    {
        if (OperatingSystem.IsLinux())
            return new LinuxInterfaceConfigurator(loggerFactory.CreateLogger<LinuxInterfaceConfigurator>());
        if (OperatingSystem.IsMacOS())
            return new MacInterfaceConfigurator(loggerFactory.CreateLogger<MacInterfaceConfigurator>());

        throw new PlatformNotSupportedException($"WireGuard interface configuration is not supported on {RuntimeInformation.OSDescription}.");
    }
}
