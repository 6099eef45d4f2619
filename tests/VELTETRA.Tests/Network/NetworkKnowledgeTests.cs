/*
 * Checks the networking and operating-system knowledge services against a StubDevice's device
 * description. The container comes from the NetworkContainer class fixture and is shared by every
 * test in the class, while each test gets its own StubDevice, disposed in Dispose. Tests that need
 * a different device edit Description and call Save before resolving and applying a service. Being
 * in the "Stubs" collection makes xUnit run these tests one at a time with the other classes in
 * that collection.
 */
using System.Text.Json.Nodes;
using Autofac;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;
using VELTETRA.Knowledge.Networking.Linux;
using VELTETRA.Knowledge.OperatingSystems.Linux;
using VELTETRA.Networking.Capabilities.DTOs;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Tests.Network;

[Collection("Stubs")]
public class NetworkKnowledgeTests(NetworkContainer network) : IClassFixture<NetworkContainer>, IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts from a fresh device.
    /// </summary>
    private readonly StubDevice _device = new();
    private readonly IContainer _container = network.Container;

    public void Dispose() => _device.Dispose();

    [Fact]
    public async Task SupportedNetworkTypesSeeWifiAndEthernet()
    {
        var types = (await _container.Resolve<ComplexStateRetrievalSolution<SupportedNetworkTypes>>().Apply()).Result;

        Assert.True(types.IsWLANCapable);
        Assert.True(types.IsEthernetCapable);
    }

    [Fact]
    public async Task WlanStateDescribesTheConnectedNetwork()
    {
        var wlan = (await _container.Resolve<IWLANStateRetrievalSolution>().Apply()).Result;

        Assert.True(wlan.IsConnected);
        Assert.Equal(("Home Net", "192.168.50.23", "255.255.255.0", "192.168.50.1", "192.168.50.1", "IPv4"),
            (wlan.SSID, wlan.IPAddress, wlan.SubnetMask, wlan.Gateway, wlan.NameServer, wlan.IPVersion));
        Assert.True(wlan.GatewayLink);
        Assert.True(wlan.InternetAvailable);
    }

    [Fact]
    public async Task LanStateDescribesTheEthernetPort()
    {
        var lan = (await _container.Resolve<ILANStateRetrievalSolution>().Apply()).Result;

        Assert.True(lan.IsConnected);
        Assert.Equal(("10.20.0.5", "255.255.255.0", "10.20.0.1", "10.20.0.1"), (lan.IPAddress, lan.SubnetMask, lan.Gateway, lan.NameServer));
        Assert.True(lan.GatewayLink);
        Assert.True(lan.InternetAvailable);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DhcpIsReportedOnlyForLeasedAddresses(bool dhcp)
    {
        // The same flag goes to both wifi and ethernet, so both reports must follow it together.
        _device.Description["wifi"]!["dhcp"] = dhcp;
        _device.Description["ethernet"]!["dhcp"] = dhcp;
        _device.Save();

        Assert.Equal(dhcp, (await _container.Resolve<IWLANStateRetrievalSolution>().Apply()).Result.IsDHCPAvailabe);
        Assert.Equal(dhcp, (await _container.Resolve<ILANStateRetrievalSolution>().Apply()).Result.IsDHCPAvailabe);
    }

    [Fact]
    public async Task WlanStateIsNotConnectedWhenTheInterfaceHasNoLink()
    {
        // An empty "connected" value means the interface has no link. SSID must then be an empty
        // string, not null.
        _device.Description["wifi"]!["connected"] = "";
        _device.Save();

        var wlan = (await _container.Resolve<IWLANStateRetrievalSolution>().Apply()).Result;

        Assert.False(wlan.IsConnected);
        Assert.Equal("", wlan.SSID);
    }

    [Fact]
    public async Task PrimaryWifiInterfaceIsTheDevicesWifiInterface()
    {
        var wifi = (await _container.Resolve<IPrimaryWifiInterfaceRetrievalSolution>().Apply()).Result;

        Assert.Equal("wlan0", wifi.Name);
    }

    [Fact]
    public async Task VisibleNetworksAreListedOncePerSsid()
    {
        // Home Net is added again at signal 35, yet the list must keep one entry per SSID. The
        // entry with an empty SSID must not appear, and Cafe Guest is not added here, so it comes
        // from the saved description.
        AddScanResults();

        var networks = (await _container.Resolve<IListOfAvailableWifiNetworksRetrievalSolution>().Apply("wlan0")).Result.ToList();

        Assert.Equal(["Home Net", "Office", "Cafe Guest"], networks.Select(n => n.SSID));
        Assert.Equal([5, 4, 3], networks.Select(n => n.SignalStrength1to5));
        Assert.Equal([("Home Net", false, "WPA2"), ("Office", false, "WPA3"), ("Cafe Guest", true, "")],
            networks.Select(n => (n.SSID, n.IsOpen, n.EncryptionType)));
    }

    [Fact]
    public async Task IwJcScanTellsOpenWpa2AndWpa3AndDropsHiddenNetworks()
    {
        AddScanResults();
        // The strategy is registered only in this child scope, so the shared container stays
        // unchanged for other tests.
        using var scope = _container.BeginLifetimeScope(b => b.RegisterType<IwJcWifiScanStrategy>());

        // The results are sorted by SSID because this test does not check the strategy's own
        // order.
        var networks = (await scope.Resolve<IwJcWifiScanStrategy>().RetrieveAsync("wlan0")).OrderBy(n => n.SSID).ToList();

        // Office's "WPA2 WPA3" security must be reported as WPA3, and the hidden network must be
        // dropped.
        Assert.Equal([("Cafe Guest", true, ""), ("Home Net", false, "WPA2"), ("Office", false, "WPA3")],
            networks.Select(n => (n.SSID, n.IsOpen, n.EncryptionType)));
    }

    [Theory]
    [InlineData(true, true, false, true, false)]
    [InlineData(true, false, false, false, false)]
    [InlineData(true, false, true, false, true)]
    [InlineData(false, true, true, false, false)]
    [InlineData(true, false, false, false, false, false)]
    public async Task AccessPointAnswersFollowTheWifiPhy(bool ap, bool apClient, bool addApInterface,
        bool apAndClientInOneInterface, bool apAndClientOnTwoInterfaces, bool p2p = true)
    {
        _device.Description["wifi"]!["ap"] = ap;
        _device.Description["wifi"]!["ap_client"] = apClient;
        _device.Description["wifi"]!["p2p"] = p2p;
        _device.Save();
        if (addApInterface)
        {
            // Adds an AP-type interface uap0 on wlan0 through the stub iw, which gives the device
            // a second interface.
            await _container.Resolve<VirtualCli>().ExecuteCommand("iw", "dev wlan0 interface add uap0 type __ap", false, true);
        }

        Assert.Equal(ap, await _container.Resolve<IsAPmodeCapableInterfacePresentAnswerProvider>().IsTrueAsync([], default));
        Assert.Equal(apAndClientInOneInterface, await _container.Resolve<IsAPandWirelessClientCapableInterfacePresentAnswerProvider>().IsTrueAsync([], default));
        Assert.Equal(apAndClientOnTwoInterfaces, await _container.Resolve<IsAPandWirelessClientCapableInterfaceSetPresentAnswerProvider>().IsTrueAsync([], default));
        // The combined answer must be true whenever either the one-interface or the two-interface
        // answer is.
        Assert.Equal(apAndClientInOneInterface || apAndClientOnTwoInterfaces,
            await _container.Resolve<IsAPandWirelessClientCapabilityPresentAnswerProvider>().IsTrueAsync([], default));
    }

    [Fact]
    public async Task SystemdAndNetworkManagerAreUsed()
    {
        Assert.True(await _container.Resolve<IsSystemdUsedAnswerProvider>().IsTrueAsync());
        Assert.True(await _container.Resolve<IsNetworkManagerUsedAnswerProvider>().IsTrueAsync());
        Assert.True(await _container.Resolve<IsSystemdUnitPresentAnswerProvider>().IsTrueAsync("NetworkManager"));
    }

    [Fact]
    public async Task MissingUnitIsNotPresent()
    {
        Assert.False(await _container.Resolve<IsSystemdUnitPresentAnswerProvider>().IsTrueAsync("no-such-unit"));
    }

    [Theory]
    [InlineData("active", true)]
    [InlineData("inactive", false)]
    public async Task NetworkManagerWithEveryLinkDownIsStillUsedWhileActive(string unitState, bool used)
    {
        // With every link down, whether NetworkManager counts as used must depend only on its
        // unit's "active" value.
        _device.Description["wifi"]!["connected"] = "";
        _device.Description["ethernet"]!["up"] = false;
        _device.Description["units"]!["NetworkManager.service"]!["active"] = unitState;
        _device.Save();

        Assert.Equal(used, await _container.Resolve<IsNetworkManagerUsedAnswerProvider>().IsTrueAsync());
    }

    /// <summary>
    /// Appends three scan entries to the device's networks array and saves them: one hidden, one
    /// carrying both WPA2 and WPA3, and a duplicate Home Net.
    /// </summary>
    private void AddScanResults()
    {
        var networks = _device.Description["networks"]!.AsArray();
        networks.Add(Network("Home Net", "AA:BB:CC:00:00:03", 35, "WPA2"));
        networks.Add(Network("Office", "AA:BB:CC:00:00:04", 70, "WPA2 WPA3"));
        networks.Add(Network("", "AA:BB:CC:00:00:05", 90, "WPA2"));
        _device.Save();
    }

    /// <summary>
    /// Builds one scan entry in the shape the device description uses, with the channel fixed at 1.
    /// </summary>
    private static JsonObject Network(string ssid, string bssid, int signal, string security) =>
        new() { ["ssid"] = ssid, ["bssid"] = bssid, ["channel"] = 1, ["signal"] = signal, ["security"] = security };
}
