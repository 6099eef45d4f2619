/*
 * Exercises the domain manager client and its state monitor against the Python server that StandIn
 * starts for each test, or against a loopback port with nothing listening. Build makes an Autofac
 * container from DomainManagerClientModule, given a base URL and a callback that returns the
 * identity, and each test resolves the client, the monitor and the state service from it. The
 * identity is read through that callback, so a test can register an instance first and only then
 * set the string the monitor sends. The monitor assertions read CurrentState from the state
 * service after one awaited poll, so they rely on both services resolved from one container
 * sharing that state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VELTETRA.DomainManager.Client;
using VELTETRA.DomainManager.Client.DI;

namespace VELTETRA.Tests.DomainManager;

public class DomainManagerClientTests
{
    [Fact]
    public async Task MonitorPollFillsStateForRegisteredInstance()
    {
        using var standIn = new StandIn();
        // The lambda passed to Build captures this variable, so the later assignment is what the
        // monitor reads when it polls.
        string identity = "";
        using var container = Build(standIn.BaseUrl, () => identity);
        var client = container.Resolve<IDomainManagerApiClient>();
        string id = (await client.RegisterInstanceAsync("SOFTWARE", "1.0")).InstanceId;
        // The identity is name, version and the returned instance id joined by semicolons. The
        // subdomain registered with it is what the poll should then report as the existing
        // registration.
        identity = $"SOFTWARE;1.0;{id}";
        await client.RegisterSubdomainAsync(identity, "home", "127.0.0.1");

        var monitor = container.Resolve<DomainManagerStateMonitor>();
        // Start and Stop bracket one awaited PollAsync, so the state checked below includes that
        // poll's result.
        monitor.Start();
        await monitor.PollAsync();
        monitor.Stop();

        var state = container.Resolve<IDomainManagerStateService>().CurrentState;
        Assert.Null(state.LastError);
        Assert.Equal("127.0.0.1", state.ExternalIp!.IpAddress);
        Assert.Equal(id, state.Eligibility!.InstanceId);
        Assert.True(state.Eligibility.HasSubdomainRegistration);
        // The full domain is the registered label "home" followed by the service's domain
        // extension.
        Assert.Equal("home.veltetra.me", state.Eligibility.ExistingFullDomain);
    }

    /// <summary>
    /// The first case has an empty unique id. The second has "abc", so the monitor does call the
    /// closed port and the error must begin with "Unreachable: ".
    /// </summary>
    [Theory]
    [InlineData("SOFTWARE;1.0;", null)]            // no unique id: no call at all, so no error
    [InlineData("SOFTWARE;1.0;abc", "Unreachable: ")]
    public async Task MonitorPollWithServiceDown(string identity, string? errorPrefix)
    {
        // ClosedPort returns a port whose listener has already been stopped, so connecting to it
        // is refused.
        using var container = Build($"http://127.0.0.1:{ClosedPort()}/", () => identity);
        var monitor = container.Resolve<DomainManagerStateMonitor>();
        monitor.Start();
        await monitor.PollAsync();
        monitor.Stop();

        var state = container.Resolve<IDomainManagerStateService>().CurrentState;
        Assert.Null(state.Eligibility);
        // When no call is made, the poll still stamps LastUpdated and leaves LastError null.
        if (errorPrefix == null)
        {
            Assert.Null(state.LastError);
            Assert.NotNull(state.LastUpdated);
        }
        else
        {
            Assert.StartsWith(errorPrefix, state.LastError);
        }
    }

    [Fact]
    public async Task ClientCallsRegisterReserveAndPublishDomain()
    {
        using var standIn = new StandIn();
        using var container = Build(standIn.BaseUrl, () => "");
        var client = container.Resolve<IDomainManagerApiClient>();

        string id = (await client.RegisterInstanceAsync("SOFTWARE", "1.0")).InstanceId;
        // Registering again with the existing id and a newer version must return the same id. The
        // identity below uses version 1.1 to match.
        Assert.Equal(id, (await client.RegisterInstanceAsync("SOFTWARE", "1.1", id)).InstanceId);
        string identity = $"SOFTWARE;1.1;{id}";
        var eligibility = await client.CheckEligibilityAsync(identity);
        Assert.True(eligibility.InstanceActive);
        Assert.False(eligibility.HasSubdomainRegistration);
        Assert.False(await client.AreCustomDomainRegistrationsEnabledAsync(identity));
        Assert.Equal("127.0.0.1", (await client.GetExternalIpAsync(identity)).IpAddress);
        Assert.Contains("veltetra.me", await client.GetDomainExtensionsAsync());

        var generated = await client.GenerateSubdomainAsync(identity);
        Assert.True(generated.IsAvailable);
        var check = await client.CheckSubdomainAvailabilityAsync(generated.Subdomain);
        // Right after generation, the availability check must report the generated subdomain as
        // taken, while returning the same full domain.
        Assert.Equal((false, generated.FullDomain), (check.IsAvailable, check.FullDomain));

        var registration = await client.RegisterSubdomainAsync(identity, generated.Subdomain, "127.0.0.1");
        Assert.Equal(("created", generated.FullDomain), (registration.Status, registration.FullDomain));
        // After registration, eligibility must point at the new registration's id.
        Assert.Equal(registration.Id, (await client.CheckEligibilityAsync(identity)).ExistingRegistrationId);

        // Port 0 gives a free loopback port. The listener is started but never accepts, and no
        // challenge is passed, so the check is expected to be reachable with ChallengeVerified
        // null.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var reach = await client.VerifyConnectivityAsync(identity, registration.FullDomain, ((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.Equal((true, "127.0.0.1", (bool?)null), (reach.Reachable, reach.CheckedIp, reach.ChallengeVerified));

        var cname = await client.SetCnameFallbackAsync(identity, registration.Id, "host.ddns.example");
        Assert.Equal((true, "CNAME", "host.ddns.example"), (cname.Success, cname.RecordType, cname.Target));
        var acme = await client.CreateAcmeChallengeAsync(identity, registration.Id, "token");
        // The ACME record name is the registered full domain prefixed with "_acme-challenge.".
        Assert.Equal($"_acme-challenge.{generated.FullDomain}", acme.FullRecordName);
        Assert.True((await client.CleanupAcmeChallengeAsync(identity, registration.Id)).Success);
    }

    [Fact]
    public async Task ClientThrowsWhenServiceRefuses()
    {
        using var standIn = new StandIn();
        using var container = Build(standIn.BaseUrl, () => "");

        // "nobody" was never registered, so the call must fail with an HttpRequestException whose
        // StatusCode is 404.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(
            () => container.Resolve<IDomainManagerApiClient>().GetExternalIpAsync("SOFTWARE;1.0;nobody"));
        Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
    }

    [Fact]
    public async Task ConnectivityChallengeIsCheckedAgainstWhatTheInstanceServes()
    {
        using var standIn = new StandIn();
        using var container = Build(standIn.BaseUrl, () => "");
        var client = container.Resolve<IDomainManagerApiClient>();
        string identity = "SOFTWARE;1.0;" + (await client.RegisterInstanceAsync("SOFTWARE", "1.0")).InstanceId;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The discarded task answers one request on this listener with the body "secret" in the
        // background, so the challenge call below has something to compare against.
        _ = ServeOnceAsync(listener, "secret");

        var result = await client.VerifyConnectivityWithChallengeAsync(identity, "localhost", port, "secret");

        Assert.Equal((true, true, port, (string?)null), (result.Reachable, result.ChallengeVerified, result.CheckedPort, result.Error));
    }

    /// <summary>
    /// Registers the client module with the given URL and identity callback. It also maps every
    /// ILogger&lt;T&gt; to NullLogger&lt;T&gt;, so resolved types that take a logger can be built
    /// without logging setup.
    /// </summary>
    private static IContainer Build(string baseUrl, Func<string> identity)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new DomainManagerClientModule(baseUrl, identity));
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        return builder.Build();
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port, and stopping the listener frees it again.
    /// Nothing reserves the port afterwards.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Accepts one connection, reads until the blank line that ends the request headers, then sends
    /// a minimal HTTP/1.0 200 reply and shuts the socket down. Content-Length is the string length,
    /// which equals the byte count because the body is ASCII: "secret" gives Content-Length: 6.
    /// </summary>
    private static async Task ServeOnceAsync(TcpListener listener, string body)
    {
        using var socket = await listener.AcceptSocketAsync();
        var buffer = new byte[4096];
        string request = "";
        // Reading stops at the first CRLFCRLF, so any request body after the headers is not read.
        while (!request.Contains("\r\n\r\n"))
        {
            request += Encoding.ASCII.GetString(buffer, 0, await socket.ReceiveAsync(buffer));
        }

        await socket.SendAsync(Encoding.ASCII.GetBytes($"HTTP/1.0 200 OK\r\nContent-Length: {body.Length}\r\n\r\n{body}"));
        socket.Shutdown(SocketShutdown.Both);
    }

    /// <summary>Runs stubs/domain-manager/domain_manager.py on a free 127.0.0.1 port.</summary>
    private sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The server process is owned by this instance and is ended only in Dispose.
        /// </summary>
        private readonly Process _process;

        public StandIn()
        {
            // Both streams are redirected. BeginErrorReadLine drains stderr asynchronously, so
            // output on that pipe cannot fill it and block the server.
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(TestSupport.RepositoryRoot, "stubs", "domain-manager", "domain_manager.py"));
            psi.ArgumentList.Add("--port");
            // With port 0 the server picks its own free port and reports it on its first stdout
            // line.
            psi.ArgumentList.Add("0");
            _process = Process.Start(psi)!;
            _process.BeginErrorReadLine();
            string line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in did not start");
            // That first line must begin with "listening on ", and everything after that prefix
            // becomes BaseUrl. If stdout closes before any line arrives, ReadLine returns null and
            // the constructor throws.
            BaseUrl = line["listening on ".Length..];
        }

        public string BaseUrl { get; }

        /// <summary>
        /// Kill, then wait for exit before disposing, so the server and its port are gone before
        /// the next test starts its own.
        /// </summary>
        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
