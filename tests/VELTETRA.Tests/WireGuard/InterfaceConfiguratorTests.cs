/*
 * Tests the platform interface configurator in a fresh network namespace per test. The constructor
 * creates the namespace with a veth pair named wg0 and puts a wrapper script named ip first on
 * PATH, so the configurator's ip calls run inside the namespace. Dispose restores PATH, deletes
 * the namespace and the wrapper folder. The tests check the address and route left in the
 * namespace, and that a failing ip call surfaces as an exception.
 */
using System.Diagnostics;
using Autofac;
using VELTETRA.Networking.WireGuard.Platform;

namespace VELTETRA.Tests.WireGuard;

/// <summary>
/// Runs alone because each test rewrites the process-wide PATH.
/// </summary>
[CollectionDefinition(nameof(InterfaceConfiguratorTests), DisableParallelization = true)]
public class InterfaceConfiguratorCollection;

/// <summary>
///     Runs the configurator inside a network namespace made for each test: a wrapper named `ip`, first on PATH,
///     runs every `ip` command inside the namespace. The host's interfaces and routes are never touched.
/// </summary>
[Collection(nameof(InterfaceConfiguratorTests))]
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class InterfaceConfiguratorTests : IDisposable
{
    /// <summary>
    /// The real binary path, so the helper and wrapper bypass the wrapper on PATH.
    /// </summary>
    private static readonly string RealIp = File.Exists("/usr/sbin/ip") ? "/usr/sbin/ip" : "/sbin/ip";
    /// <summary>
    /// vtwg plus 8 hex characters of a new Guid, so each test gets its own namespace.
    /// </summary>
    private readonly string _ns = "vtwg" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _binDir = Directory.CreateTempSubdirectory("vtwg").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public InterfaceConfiguratorTests()
    {
        Ip("netns", "add", _ns);
        // A veth pair gives the namespace a device named wg0 for the configurator to set up.
        Ip("-n", _ns, "link", "add", "wg0", "type", "veth", "peer", "name", "wg0peer");
        var wrapper = Path.Combine(_binDir, "ip");
        // The wrapper runs the real ip inside the namespace with every argument passed through
        // unchanged.
        File.WriteAllText(wrapper, $"#!/bin/sh\nexec {RealIp} netns exec {_ns} {RealIp} \"$@\"\n");
        // Mode 700, so the shell can run the wrapper.
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _binDir + ":" + _path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Ip("netns", "del", _ns);
        Directory.Delete(_binDir, true);
    }

    [Fact]
    public async Task ConfigureAsync_AssignsTheInnerAddressAndThePeerRoute()
    {
        using var container = StunClientTests.BuildContainer();

        await container.Resolve<IPlatformInterfaceConfigurator>().ConfigureAsync("wg0", "10.66.0.1", "10.66.0.0/24", "10.66.0.2", CancellationToken.None);

        // The address comes from the inner address with the /24 prefix taken from the subnet
        // argument.
        Assert.Contains("inet 10.66.0.1/24", Ip("-n", _ns, "-4", "address", "show", "dev", "wg0"));
        // The peer address gets a /32 route through wg0.
        Assert.Contains("dev wg0", Ip("-n", _ns, "route", "show", "10.66.0.2/32"));
    }

    [Fact]
    public async Task ConfigureAsync_ReportsAFailingIpAsAnError()
    {
        // Built by the factory without a container; there is no wrapper for nosuch0, so ip's own
        // error must appear in the exception message.
        var configurator = PlatformInterfaceConfiguratorFactory.Create(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            configurator.ConfigureAsync("nosuch0", "10.66.0.1", "10.66.0.0/24", "10.66.0.2", CancellationToken.None));

        Assert.Contains("Cannot find device \"nosuch0\"", error.Message);
    }

    /// <summary>
    /// Calls the real ip, not the wrapper, and fails the test on any non-zero exit; only stdout is
    /// returned.
    /// </summary>
    private static string Ip(params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(RealIp, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
