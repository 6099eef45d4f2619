/*
 * Registers the Core's minimal-API routes: capability lifecycle and listing, workloads and hosts,
 * device information, network and domain state, log configuration and recent logs. Handlers take
 * their services as parameters, which are resolved per request from the app's container. Calls
 * that can throw go through Answer, which turns an exception into a problem response carrying its
 * message. The capability API mount streams the request to the capability's own local port and
 * streams the answer back.
 */
using VELTETRA.Core.DTOs;
using VELTETRA.Device;
using VELTETRA.DomainManager.Client;
using VELTETRA.Logging.Services;
using VELTETRA.Networking.State;
using VELTETRA.Workloads;
using VELTETRA.Workloads.Capabilities;

namespace VELTETRA.Core;

/// <summary>
/// The Core's HTTP routes: the ones the administrator's tools (003 BuiltInTools) call that the parts can answer,
/// and the capability API mount (/capabilities/{id}/api/...) passed on to the capability's own port.
/// </summary>
public static class CoreEndpoints
{
    public record PersistenceLevelRequest(LogLevel Level, int? RevertAfterMinutes);

    public static void Map(WebApplication app)
    {
        app.MapGet("/capabilities", (ICapabilityManager m) =>
            new { Available = m.GetAvailableCapabilities(), Installed = m.GetInstalledCapabilities() });
        app.MapGet("/capabilities/{id}", (string id, ICapabilityManager m) =>
            m.GetCapability(id) is { } c ? Results.Ok(c) : Results.NotFound());
        // Install is started without being awaited. The client gets 202 Accepted pointing at the
        // capability's resource to poll, and a failure is only logged by the faulted-only
        // continuation.
        app.MapPost("/capabilities/{id}/install", (string id, ICapabilityManager m, ILoggerFactory logs) =>
        {
            m.InstallAsync(id).ContinueWith(t => logs.CreateLogger("VELTETRA.Core").LogError(t.Exception, "Install of {Id} failed", id), TaskContinuationOptions.OnlyOnFaulted);
            return Results.Accepted($"/capabilities/{id}");
        });
        app.MapPost("/capabilities/{id}/start", (string id, ICapabilityManager m) => Answer(() => m.StartAsync(id)));
        app.MapPost("/capabilities/{id}/stop", (string id, ICapabilityManager m) => Answer(() => m.StopAsync(id)));
        // After cancelling, the capability's current record is returned so the caller sees its new
        // state.
        app.MapPost("/capabilities/{id}/cancel", (string id, ICapabilityManager m) =>
            Answer(async () => { await m.CancelInstallAsync(id); return m.GetCapability(id); }));
        // Map without a verb forwards every HTTP method to PassOn.
        app.Map("/capabilities/{id}/api/{**path}", PassOn);

        app.MapGet("/workloads", (IWorkloadManager w) => w.GetDefinitions().Select(d =>
            new { d.Id, d.DisplayName, d.Description, d.Requirements, Instances = w.GetInstances(d.Id) }));
        app.MapGet("/hosts", (IWorkloadHostRegistry r, IWorkloadManager w) => r.GetHosts().Select(h =>
            new { h.Id, h.DisplayName, h.State, h.Info, Instances = w.GetInstances().Where(i => i.HostId == h.Id) }));

        app.MapGet("/device/info", Info);
        // Composes one snapshot from several services. Running counts the installed capabilities
        // whose Status string is exactly "running".
        app.MapGet("/device/overview", (HttpContext ctx, Identity identity, IHostNetworkStateService network, IDomainManagerStateService domain, ICapabilityManager m) => new
        {
            Identity = Info(ctx, identity, network),
            Network = new { Wlan = network.CurrentState.WLANState, Lan = network.CurrentState.LANState },
            Domain = new { domain.CurrentState.Eligibility, domain.CurrentState.ExternalIp, domain.CurrentState.LastError },
            Capabilities = new
            {
                Available = m.GetAvailableCapabilities().Count,
                Installed = m.GetInstalledCapabilities().Count,
                Running = m.GetInstalledCapabilities().Count(c => c.Status == "running"),
            },
        });
        app.MapGet("/device/capabilities", async (IDeviceCapabilitiesService s) =>
        {
            var c = await s.GetDeviceCapabilitiesAsync();
            return new DeviceCapabilitiesResponseDTO
            {
                Network = new NetworkCapabilitiesDTO { Wifi = c.SupportedNetworkTypes.IsWLANCapable, Ethernet = c.SupportedNetworkTypes.IsEthernetCapable },
                UserConfiguration = new UserConfigurationDTO { MultiUserMode = c.IsMultiUserCapable },
                DomainName = new DomainNameDTO { DomainNameBundled = c.IsDomainNameBundeled },
            };
        });
        app.MapGet("/device/setup-defaults", async (IDeviceSetupDefaultsService s) =>
        {
            var d = await s.GetDeviceSetupDefaultsAsync();
            return new DeviceSetupDefaultsResponseDTO { NetworkMode = d.NetworkMode.ToString(), MultiUserMode = d.MultiUserMode };
        });

        app.MapGet("/wlan/state", (IHostNetworkStateService n) => n.CurrentState.WLANState);
        app.MapGet("/lan/state", (IHostNetworkStateService n) => n.CurrentState.LANState);

        // Both domain-manager routes answer from the state monitor's cached value when it has one,
        // and only otherwise call the Domain Manager live. Answer catches any failure of that
        // call.
        app.MapGet("/domain-manager/my-ip", (IDomainManagerStateService s, IDomainManagerApiClient c, Identity i) =>
            Answer(async () => s.CurrentState.ExternalIp ?? await c.GetExternalIpAsync(i.InstanceIdentityString)));
        app.MapGet("/domain-manager/eligibility", (IDomainManagerStateService s, IDomainManagerApiClient c, Identity i) =>
            Answer(async () => s.CurrentState.Eligibility ?? await c.CheckEligibilityAsync(i.InstanceIdentityString)));

        app.MapGet("/config/logs/persistence-level", (ILogPersistenceLevel l) => Level(l));
        app.MapPut("/config/logs/persistence-level", (PersistenceLevelRequest r, ILogPersistenceLevel l) =>
        {
            // A null RevertAfterMinutes passes no revert delay, while 30 becomes a 30-minute
            // TimeSpan.
            l.Set(r.Level, r.RevertAfterMinutes is { } minutes ? TimeSpan.FromMinutes(minutes) : null);
            return Level(l);
        });
        app.MapGet("/logs/recent", async (IOperationLogger log, string? level, int? limit, string? runId, string? source) =>
        {
            // The level query is parsed case-insensitively and defaults to Warning when it is
            // absent or unrecognized.
            var min = Enum.TryParse<LogLevel>(level, true, out var l) ? l : LogLevel.Warning;
            // Without a runId, up to 5000 recent entries are fetched, already narrowed by source.
            // With a runId, all entries of that run are fetched and their order is reversed.
            var entries = runId is null ? await log.GetRecentLogsAsync(5000, source) : (await log.GetLogsByRunIdAsync(runId)).Reverse();
            // Entry levels are parsed case-sensitively, so an entry whose stored level does not
            // match an enum name exactly is dropped. The limit defaults to 50 and is clamped to
            // 1..500, so 0 gives 1 and 1000 gives 500.
            return entries
                .Where(e => Enum.TryParse<LogLevel>(e.Level, out var el) && el >= min && (source is null || e.Source == source))
                .Take(Math.Clamp(limit ?? 50, 1, 500));
        });
    }

    /// <summary>
    /// LanIp prefers a connected LAN, then a connected WLAN, else null. HttpPort is the local port
    /// this request arrived on.
    /// </summary>
    private static DeviceInfoResponseDTO Info(HttpContext ctx, Identity identity, IHostNetworkStateService network) => new()
    {
        Name = identity.InstanceType,
        Version = identity.Version,
        InstanceId = identity.UniqueId,
        HttpPort = ctx.Connection.LocalPort,
        LanIp = network.CurrentState.LANState is { IsConnected: true } lan ? lan.IPAddress
            : network.CurrentState.WLANState is { IsConnected: true } wlan ? wlan.IPAddress : null,
    };

    private static object Level(ILogPersistenceLevel l) => new { l.Current, l.Baseline, l.RevertsAtUtc };

    /// <summary>Runs a part's call; its failure is answered with the message instead of an empty 500.</summary>
    private static async Task<IResult> Answer<T>(Func<Task<T>> call)
    {
        // Results.Problem produces a 500 problem-details response whose detail is the exception
        // message.
        try { return Results.Ok(await call()); }
        catch (Exception ex) { return Results.Problem(ex.Message); }
    }

    /// <summary>
    /// One shared HttpClient serves all forwarded calls.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static async Task PassOn(HttpContext ctx, string id, string? path, ICapabilityManager m)
    {
        // An unknown capability, or one without a port, gets a bare 404 with no body.
        if (m.GetCapability(id)?.Port is not { } port)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        using var request = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), $"http://127.0.0.1:{port}/{path}{ctx.Request.QueryString}");
        // A body is attached only when the request has a length or a transfer encoding, and it is
        // streamed from the incoming request rather than buffered.
        if (ctx.Request.ContentLength > 0 || ctx.Request.Headers.TransferEncoding.Count > 0)
            request.Content = new StreamContent(ctx.Request.Body);
        // Headers that the request collection rejects, such as content headers, are tried on the
        // content instead. They are dropped when there is no body, and Host is never put there.
        foreach (var (name, value) in ctx.Request.Headers)
            if (!request.Headers.TryAddWithoutValidation(name, value.ToArray()) && name != "Host")
                request.Content?.Headers.TryAddWithoutValidation(name, value.ToArray());
        // Clearing Host lets HttpClient derive it from the target URI instead of sending the
        // Core's own host.
        request.Headers.Host = null;
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed, and
        // a client abort cancels the upstream call.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ctx.RequestAborted);
        ctx.Response.StatusCode = (int)response.StatusCode;
        foreach (var (name, value) in response.Headers.Concat(response.Content.Headers))
            ctx.Response.Headers[name] = value.ToArray();
        // The server frames the outgoing body itself, so the upstream's Transfer-Encoding header
        // is not passed on.
        ctx.Response.Headers.Remove("Transfer-Encoding");
        await response.Content.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
    }
}
