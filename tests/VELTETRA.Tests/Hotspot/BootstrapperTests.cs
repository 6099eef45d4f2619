/*
 * Runs the built VELTETRA.Bootstrapper executable as a child process and asserts on its exit code,
 * its combined output, and the files and state it leaves behind. FakeDevice writes a copy of
 * stubs/device.json, optionally edited, into a new temporary directory. Bootstrapper then puts
 * stubs/bin first on PATH and names that copy in VELTETRA_STUB_DEVICE; passing null leaves PATH
 * and that variable unset. The Start tests also read the ".state.json" file next to the device
 * copy and the configuration files written under /etc.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace VELTETRA.Tests.Hotspot;

/// <summary>
/// Runs the Bootstrapper program as a user would, with or without the fake Wi-Fi device's stand-ins (stubs/bin).
/// </summary>
public class BootstrapperTests
{
    private static readonly string Stubs = Path.Combine(TestSupport.RepositoryRoot, "stubs");

    /// <summary>
    /// The edit runs on the parsed JSON before it is written. Each call gets its own temporary
    /// directory, so tests never change the shared stubs/device.json.
    /// </summary>
    private static string FakeDevice(Action<JsonNode>? change = null)
    {
        var device = JsonNode.Parse(File.ReadAllText(Path.Combine(Stubs, "device.json")))!;
        change?.Invoke(device);
        var path = Path.Combine(Directory.CreateTempSubdirectory("veltetra-hotspot-").FullName, "device.json");
        File.WriteAllText(path, device.ToJsonString());
        return path;
    }

    private static async Task<(int ExitCode, string Output)> Bootstrapper(string? device, params string[] args)
    {
        // The executable is expected next to the test assembly in AppContext.BaseDirectory, and it
        // runs with the temporary directory as its working directory.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "VELTETRA.Bootstrapper"), args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        // Each run logs into a fresh temporary directory.
        start.Environment["Logging__DatabasePath"] = Directory.CreateTempSubdirectory("veltetra-logs-").FullName;
        if (device is not null)
        {
            // The directories are joined with ':', the Unix PATH separator. Putting stubs/bin
            // first makes its commands shadow system commands of the same name.
            start.Environment["PATH"] = Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["VELTETRA_STUB_DEVICE"] = device;
        }
        using var process = Process.Start(start)!;
        // Both streams are read concurrently before waiting for exit, so neither pipe can fill and
        // stall the child. Stdout is returned before stderr, so ordering across the two streams is
        // lost.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output + await error);
    }

    [Fact]
    public async Task CheckRefusesWithoutSystemd()
    {
        // With no device, the stubs are not on PATH, and the program is expected to report that
        // systemd is not in use and exit with 1.
        var (exitCode, output) = await Bootstrapper(null, "Check");

        Assert.Equal(1, exitCode);
        Assert.Contains("isn't using systemd", output);
    }

    [Theory]
    [InlineData(true, 0, "Check succeeded")]
    [InlineData(false, 1, "doesn't support")]
    public async Task CheckAnswersFromTheDevicesAPMode(bool apCapable, int expectedExitCode, string expectedOutput)
    {
        // Only the wifi "ap" flag changes, and the Check verb's exit code and message must follow
        // it.
        var device = FakeDevice(d => d["wifi"]!["ap"] = apCapable);

        var (exitCode, output) = await Bootstrapper(device, "Check");

        Assert.Equal(expectedExitCode, exitCode);
        Assert.Contains(expectedOutput, output);
    }

    [Theory]
    [InlineData("Dance", "it can only do")]
    [InlineData("Start", "Web interface port must be specified")]
    public async Task RefusesIncorrectUsage(string verb, string expectedOutput)
    {
        var (exitCode, output) = await Bootstrapper(FakeDevice(), verb);

        Assert.Equal(1, exitCode);
        Assert.Contains(expectedOutput, output);
    }

    [Fact]
    public async Task StartConfiguresThePlatformThenAddsTheAccessPoint()
    {
        var device = FakeDevice();

        var (exitCode, output) = await Bootstrapper(device, "Start", "webInterfacePort", "5123");

        Assert.Equal(0, exitCode);
        // Every step message must appear, so no position may be -1. The positions must also
        // already be in ascending order, which means the messages appeared in exactly this
        // sequence.
        string[] steps = ["nftables rules have been successfully reloaded", "Nginx has been successfully disabled", "redirect requests to port 5123",
            "NetworkManager has been successfully restarted", "Wifi has been turned on", "Successfully created virtual AP interface uap0"];
        var positions = steps.Select(s => output.IndexOf(s, StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, positions);
        Assert.Equal(positions.Order(), positions);

        // Start writes these files under the real /etc, so these checks read the host filesystem.
        Assert.Contains("table inet captive_portal", File.ReadAllText("/etc/nftables.conf"));
        Assert.Contains("interface=uap0", File.ReadAllText("/etc/NetworkManager/dnsmasq-shared.d/captive.conf"));
        Assert.Contains("10.42.0.1:5123", File.ReadAllText("/etc/nginx/sites-enabled/captive"));
        var state = JsonNode.Parse(File.ReadAllText(device + ".state.json"))!;
        Assert.Equal("AP", (string?)state["interfaces"]!["uap0"]!["type"]);
        Assert.Equal("disabled", (string?)state["units"]!["nginx.service"]!["enabled"]);
        // After Start, the device state must list exactly two nft tables.
        Assert.Equal(2, state["nft_tables"]!.AsArray().Count);
    }

    [Fact]
    public async Task StartedFirewallLetsTheDeviceConnectOverItsWifiClient()
    {
        Assert.Equal(0, (await Bootstrapper(FakeDevice(), "Start", "webInterfacePort", "5123")).ExitCode);

        // The device: a namespace with the written rules and its Wi-Fi client wlan0; a host of its network in another namespace.
        string device = "vtd" + Guid.NewGuid().ToString("N")[..8], peer = "vtp" + Guid.NewGuid().ToString("N")[..8];
        // Eight hex characters of a new Guid keep namespace names distinct between runs. The
        // peer's server forks and the parent exits at once, so the shell goes on while the child
        // waits up to 10 seconds to accept. The connect attempt's exit code is saved before both
        // namespaces are deleted, so the cleanup cannot mask a failed connection.
        var script = $"""
            ip netns add {device}; ip netns add {peer}
            ip -n {device} link add wlan0 type veth peer name eth0 netns {peer}
            ip -n {device} address add 10.77.0.2/24 dev wlan0; ip -n {device} link set wlan0 up
            ip -n {peer} address add 10.77.0.1/24 dev eth0; ip -n {peer} link set eth0 up
            ip netns exec {device} nft -f /etc/nftables.conf
            ip netns exec {peer} python3 -c 'import os, socket; s = socket.create_server(("10.77.0.1", 80)); os.fork() and os._exit(0); s.settimeout(10); s.accept()'
            ip netns exec {device} python3 -c 'import socket; socket.create_connection(("10.77.0.1", 80), timeout=3)'
            code=$?; ip netns del {device}; ip netns del {peer}; exit $code
            """;
        // PATH is set to the system bin and sbin directories so the script finds ip, nft and
        // python3 there.
        using var shell = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", script]) { Environment = { ["PATH"] = "/usr/sbin:/usr/bin:/sbin:/bin" } })!;
        await shell.WaitForExitAsync();

        Assert.Equal(0, shell.ExitCode);
    }

    [Fact]
    public async Task StopRemovesTheAccessPointAndSucceedsWithoutOne()
    {
        var device = FakeDevice();
        // Start's exit code is not checked here. The test only needs uap0 to exist before Stop.
        await Bootstrapper(device, "Start", "webInterfacePort", "5123");

        var (exitCode, output) = await Bootstrapper(device, "Stop");

        Assert.Equal(0, exitCode);
        Assert.Contains("Successfully removed virtual AP interface uap0", output);
        Assert.Null(JsonNode.Parse(File.ReadAllText(device + ".state.json"))!["interfaces"]!["uap0"]);

        (exitCode, output) = await Bootstrapper(device, "Stop");

        Assert.Equal(0, exitCode);
        Assert.Contains("Access point interface uap0 doesn't exist", output);
    }
}
