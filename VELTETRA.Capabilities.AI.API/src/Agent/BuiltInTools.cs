/*
 * Builds the assistant's built-in tool catalog as HttpTool instances. Each one binds a tool name,
 * a ToolCategory, a ToolSchema that the model is shown, an HTTP verb and a path relative to
 * coreBase. All tools share the one HttpClient passed in. ReadOnly, SafeWrite and Destructive each
 * yield one category's tools, and All chains the three groups. Every method is a C# iterator, so
 * no tool is constructed until the caller enumerates the result.
 */
using System.Net.Http;
using System.Text.Json;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;

namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// Factory for the in-box tool set the assistant exposes to the model. The tools mirror
/// the device/core HTTP endpoints. Each tool carries a schema so the model driver can register it with the model.
/// </summary>
public static class BuiltInTools
{
    /// <summary>
    /// Emit read-only, safe-write and destructive tools in that order.
    /// </summary>
    public static IEnumerable<IAgentTool> All(string coreBase, HttpClient http)
    {
        // Because each group is itself a lazy iterator, every enumeration of All builds a fresh
        // set of 22 tools (17 read, 4 safe-write, 1 destructive). All of them reference the same
        // coreBase string and HttpClient. Any exception from the HttpTool constructor surfaces
        // during enumeration, not when All is called.
        foreach (var t in ReadOnly(coreBase, http)) yield return t;
        foreach (var t in SafeWrite(coreBase, http)) yield return t;
        // Destructive tools are yielded last, so a consumer that walks the sequence in order meets
        // every read and safe-write tool before stop_capability.
        foreach (var t in Destructive(coreBase, http)) yield return t;
    }

    /// <summary>
    /// Every one of the 17 tools here uses GET and ToolCategory.Read. None of them supplies
    /// bodyFromArguments, so arguments reach the tool only through ExecuteAsync and the path
    /// template.
    /// </summary>
    public static IEnumerable<IAgentTool> ReadOnly(string coreBase, HttpClient http)
    {
        // The tool name is passed twice, once to the tool and once to its schema, and the two
        // literals are identical in every entry of this file. This description tells the model to
        // prefer this single call over chaining the narrower status tools that follow.
        yield return new HttpTool(
            "get_device_overview",
            ToolCategory.Read,
            new ToolSchema(
                "get_device_overview",
                "One-shot snapshot of the device: identity, network state, the selected access mode (local / external via apps / external web) + its live status, TLS certificate (with an `inUse` flag derived from whether external-web access is enabled), registered domain, and capability counts. Prefer this over chaining individual tools when the user asks a general status question (\"how is my device,\" \"am I using my cert,\" \"what's my setup\") — it avoids 5+ round-trips and lets you reason across subsystems.",
                parameters: []),
            HttpMethod.Get,
            relativePath: "/device/overview",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "list_capabilities",
            ToolCategory.Read,
            new ToolSchema("list_capabilities", "List every VELTETRA capability installed on this device and its current status.", parameters: []),
            HttpMethod.Get,
            relativePath: "/capabilities",
            coreBase: coreBase,
            http: http);

        // The {id} segment in the path has the same name as the schema's only parameter. Every
        // per-capability tool in this file follows the same pattern: status, install, start,
        // cancel and stop.
        yield return new HttpTool(
            "get_capability_status",
            ToolCategory.Read,
            new ToolSchema(
                "get_capability_status",
                "Get the detailed status, port, and progress for a specific capability by id.",
                parameters: [new ToolParameter("id", "string", "Capability id (e.g. \"ai-assistant\").")]),
            HttpMethod.Get,
            relativePath: "/capabilities/{id}",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "list_workloads",
            ToolCategory.Read,
            new ToolSchema("list_workloads", "List every workload definition the device knows about, with their hardware requirements and install/run state.", parameters: []),
            HttpMethod.Get,
            relativePath: "/workloads",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "list_hosts",
            ToolCategory.Read,
            new ToolSchema("list_hosts", "List every host known to this device (local + any future remote hosts) with connection state and installed workloads.", parameters: []),
            HttpMethod.Get,
            relativePath: "/hosts",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "get_device_info",
            ToolCategory.Read,
            new ToolSchema("get_device_info", "Return this device's identity (type, version, instanceId), HTTP port, and LAN IP.", parameters: []),
            HttpMethod.Get,
            relativePath: "/device/info",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "get_device_capabilities",
            ToolCategory.Read,
            new ToolSchema("get_device_capabilities", "Return this device's hardware profile: RAM, disk, GPU presence, CPU architecture, and OS.", parameters: []),
            HttpMethod.Get,
            relativePath: "/device/capabilities",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "get_active_contributions",
            ToolCategory.Read,
            new ToolSchema("get_active_contributions", "List the UI contributions (sidebar pages, dashboard cards) published by currently-running capabilities.", parameters: []),
            HttpMethod.Get,
            relativePath: "/ui/contributions",
            coreBase: coreBase,
            http: http);

        // Preferences reports the chosen access mode, while get_accessibility_status below polls
        // the progress of configuring it. get_device_overview's description claims to cover both.
        yield return new HttpTool(
            "get_access_preferences",
            ToolCategory.Read,
            new ToolSchema("get_access_preferences", "Get the user's selected accessibility mode (internal LAN, external via apps, external web) and current live status.", parameters: []),
            HttpMethod.Get,
            relativePath: "/access/preferences",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "get_accessibility_status",
            ToolCategory.Read,
            new ToolSchema("get_accessibility_status", "Poll the in-flight accessibility configuration status (UPnP / domain registration / cert provisioning progress, IP, port, cert expiry).", parameters: []),
            HttpMethod.Get,
            relativePath: "/accessibility/status",
            coreBase: coreBase,
            http: http);

        // WLAN and LAN are separate tools with parallel /wlan/state and /lan/state paths, each
        // reporting connection, IP and internet reachability for its own interface.
        yield return new HttpTool(
            "get_wlan_state",
            ToolCategory.Read,
            new ToolSchema("get_wlan_state", "Current WLAN state: connected SSID, signal strength, IP address, and whether internet is reachable.", parameters: []),
            HttpMethod.Get,
            relativePath: "/wlan/state",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "get_lan_state",
            ToolCategory.Read,
            new ToolSchema("get_lan_state", "Current Ethernet/LAN state: connected, IP address, and whether internet is reachable.", parameters: []),
            HttpMethod.Get,
            relativePath: "/lan/state",
            coreBase: coreBase,
            http: http);

        // The external IP comes from the /domain-manager/ path family, shared with
        // get_domain_eligibility. Its description says the address is as seen by the cloud
        // service, not as read locally.
        yield return new HttpTool(
            "get_external_ip",
            ToolCategory.Read,
            new ToolSchema("get_external_ip", "Get this device's external (internet-facing) IP as seen by the cloud domain-manager service.", parameters: []),
            HttpMethod.Get,
            relativePath: "/domain-manager/my-ip",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "get_domain_eligibility",
            ToolCategory.Read,
            new ToolSchema("get_domain_eligibility", "Check whether this device is eligible for a custom *.veltetra.me subdomain, and report its current registration if any.", parameters: []),
            HttpMethod.Get,
            relativePath: "/domain-manager/eligibility",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "get_tls_status",
            ToolCategory.Read,
            new ToolSchema("get_tls_status", "Get the TLS certificate status: whether a cert is provisioned, its domain, provisioning + expiry dates, and days-until-expiry. Does not expose the certificate material itself.", parameters: []),
            HttpMethod.Get,
            relativePath: "/tls/status",
            coreBase: coreBase,
            http: http);

        // This tool shares its path with set_log_persistence_level in SafeWrite; the two differ
        // only by verb, GET here and PUT there. Its description tells the model that the baseline
        // is Debug and that Trace may be temporarily active.
        yield return new HttpTool(
            "get_log_persistence_level",
            ToolCategory.Read,
            new ToolSchema("get_log_persistence_level", "Read the current SQLite log persistence threshold and any active auto-revert window. Use this to authoritatively answer 'are traces on?' — the default baseline is Debug but a diagnostic session may have raised it to Trace temporarily.", parameters: []),
            HttpMethod.Get,
            relativePath: "/config/logs/persistence-level",
            coreBase: coreBase,
            http: http);

        // All four parameters are marked Required: false. Their type fields hold the permitted
        // values as quoted unions rather than a JSON type name. The defaults, the 1..500 limit
        // range and the RunID format are stated only in the description text handed to the model,
        // and nothing in this factory checks them. The source parameter has an empty description,
        // so the model sees only its allowed values.
        yield return new HttpTool(
            "get_recent_logs",
            ToolCategory.Read,
            new ToolSchema(
                "get_recent_logs",
                "Read recent entries from the device's operations log. Use for diagnostics — why did an install fail, what errors fired recently, what did the last run do.",
                parameters:
                [
                    new ToolParameter("level", "\"Debug\" | \"Information\" | \"Warning\" | \"Error\" | \"Critical\"",
                        "Minimum severity. Default \"Warning\" — use \"Information\" or \"Debug\" for richer traces.", Required: false),
                    new ToolParameter("limit", "number", "Max entries to return (1..500). Default 50.", Required: false),
                    new ToolParameter("runId", "string", "Optional RunID (YYYYMMDD-HHmmss-PID) to scope to a single execution.", Required: false),
                    new ToolParameter("source", "\"core\" | \"workload\" | \"host\" | \"client\"", "", Required: false),
                ]),
            HttpMethod.Get,
            relativePath: "/logs/recent",
            coreBase: coreBase,
            http: http);
    }

    /// <summary>
    /// These tools change device state without being classed Destructive. Three of them POST to a
    /// per-capability path with no body supplied here, and one uses PUT with a JSON body built from
    /// the arguments.
    /// </summary>
    public static IEnumerable<IAgentTool> SafeWrite(string coreBase, HttpClient http)
    {
        // The description tells the model the call returns 202 Accepted and names
        // get_capability_status from ReadOnly as the tool to poll for progress.
        yield return new HttpTool(
            "install_capability",
            ToolCategory.SafeWrite,
            new ToolSchema("install_capability", "Start installing a capability by id. Returns 202 Accepted; poll get_capability_status for progress.",
                parameters: [new ToolParameter("id", "string", "Capability id to install.")]),
            HttpMethod.Post,
            relativePath: "/capabilities/{id}/install",
            coreBase: coreBase,
            http: http);

        yield return new HttpTool(
            "start_capability",
            ToolCategory.SafeWrite,
            new ToolSchema("start_capability", "Start a previously-installed capability.",
                parameters: [new ToolParameter("id", "string", "Capability id to start.")]),
            HttpMethod.Post,
            relativePath: "/capabilities/{id}/start",
            coreBase: coreBase,
            http: http);

        // The cancel tool targets the same {id} as install_capability. Its description limits it
        // to installs still in flight.
        yield return new HttpTool(
            "cancel_install",
            ToolCategory.SafeWrite,
            new ToolSchema("cancel_install", "Cancel an in-flight capability install.",
                parameters: [new ToolParameter("id", "string", "Capability id whose install to cancel.")]),
            HttpMethod.Post,
            relativePath: "/capabilities/{id}/cancel",
            coreBase: coreBase,
            http: http);

        // This is the only tool in the file that passes bodyFromArguments. The delegate returns
        // the argument element's raw JSON text, so {"level":"Trace","revertAfterMinutes":15}
        // becomes exactly that string, while an Undefined element, such as default(JsonElement),
        // becomes "{}". The description lays out a raise, replay, read, then lower sequence across
        // this tool and get_recent_logs. level is the only parameter marked Required: true.
        yield return new HttpTool(
            "set_log_persistence_level",
            ToolCategory.SafeWrite,
            new ToolSchema(
                "set_log_persistence_level",
                "Diagnostic only. Raise the SQLite log persistence threshold so a reproduced symptom is captured at higher detail. Use level=\"Trace\" with revertAfterMinutes=15 at the start of a diagnostic session, ask the user to replay the symptom, then query get_recent_logs and call again with level=\"Debug\" to drop back. Auto-reverts to Debug after the revert window even if you forget.",
                parameters:
                [
                    new ToolParameter("level", "\"Trace\" | \"Debug\" | \"Information\" | \"Warning\" | \"Error\"", "Target threshold. Trace = capture everything; Debug = the steady-state default.", Required: true),
                    new ToolParameter("revertAfterMinutes", "number", "Auto-revert to baseline after this many minutes (1..1440). Omit for manual-only.", Required: false),
                ]),
            method: HttpMethod.Put,
            relativePath: "/config/logs/persistence-level",
            coreBase: coreBase,
            http: http,
            bodyFromArguments: args => args.ValueKind != JsonValueKind.Undefined ? args.GetRawText() : "{}");
    }

    /// <summary>
    /// This method holds the one tool classed ToolCategory.Destructive. Its description tells the
    /// model that user confirmation is required, but this factory only assigns the category and the
    /// description text.
    /// </summary>
    public static IEnumerable<IAgentTool> Destructive(string coreBase, HttpClient http)
    {
        // The tool uses POST rather than DELETE, against the same /capabilities/{id}/ path family
        // as start_capability.
        yield return new HttpTool(
            "stop_capability",
            ToolCategory.Destructive,
            new ToolSchema("stop_capability", "Stop a running capability. Requires user confirmation before executing.",
                parameters: [new ToolParameter("id", "string", "Capability id to stop.")]),
            HttpMethod.Post,
            relativePath: "/capabilities/{id}/stop",
            coreBase: coreBase,
            http: http);
    }
}
