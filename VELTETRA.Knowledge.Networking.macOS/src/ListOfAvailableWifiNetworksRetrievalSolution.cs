/*
 * Lists nearby Wi-Fi networks by running an embedded Swift script under the swift interpreter and
 * turning the JSON it prints into WifiNetworkInformation records. Apply first makes sure the
 * script file in the user's profile matches the embedded text, then runs it. A non-zero exit
 * becomes a PrerequisitesNotSatisfiedException carrying the script's stderr text. Successful
 * output is read as a JSON array of ssid, bssid, rssi and security fields, which become an open
 * flag, an encryption label and a 1–5 signal score.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VELTETRA.Common;
using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;
using VELTETRA.Logging.Operations;
using VELTETRA.Utils.Cli;

namespace VELTETRA.Knowledge.Networking.macOS;

/// <summary>
/// Scans for available WiFi networks on macOS using a bundled Swift script that leverages CoreWLAN.
/// The script is extracted to ~/.veltetra/tools/ at runtime if missing or outdated.
/// </summary>
public class ListOfAvailableWifiNetworksRetrievalSolution(
    VirtualCli virtualCli,
    IPrimaryWifiInterfaceRetrievalSolution primaryWifiInterfaceRetrievalSolution,
    ILogger<ListOfAvailableWifiNetworksRetrievalSolution> logger) : ComplexStateRetrievalSolution<IEnumerable<WifiNetworkInformation>>, IListOfAvailableWifiNetworksRetrievalSolution
{
    private readonly VirtualCli _virtualCli = virtualCli;
    private readonly IPrimaryWifiInterfaceRetrievalSolution
        _primaryWifiInterfaceRetrievalSolution = primaryWifiInterfaceRetrievalSolution;
    private readonly ILogger<ListOfAvailableWifiNetworksRetrievalSolution> _logger = logger;

    // Swift script that scans WiFi networks using CoreWLAN and outputs JSON.
    // Requires Location Services to be granted to the terminal app.
    private const string WifiScanSwiftScript = """

import Foundation
import CoreWLAN

struct NetworkInfo: Codable {
    let ssid: String
    let bssid: String
    let rssi: Int
    let security: String
}

func securityString(_ network: CWNetwork) -> String {
    // Build a human-readable security description
    if network.supportsSecurity(.enterprise) { return "WPA Enterprise" }
    if network.supportsSecurity(.wpa3Personal) { return "WPA3" }
    if network.supportsSecurity(.wpa2Personal) { return "WPA2" }
    if network.supportsSecurity(.wpaPersonal) { return "WPA" }
    if network.supportsSecurity(.WEP) || network.supportsSecurity(.dynamicWEP) { return "WEP" }
    if network.supportsSecurity(.none) { return "Open" }
    return "Unknown"
}

guard let iface = CWWiFiClient.shared().interface() else {
    fputs("No WiFi interface found\n", stderr)
    exit(1)
}

do {
    let networks = try iface.scanForNetworks(withName: nil)
    var results: [NetworkInfo] = []

    for network in networks {
        let info = NetworkInfo(
            ssid: network.ssid ?? "",
            bssid: network.bssid ?? "",
            rssi: network.rssiValue,
            security: securityString(network)
        )
        results.append(info)
    }

    let encoder = JSONEncoder()
    let data = try encoder.encode(results)
    if let json = String(data: data, encoding: .utf8) {
        print(json)
    }
} catch {
    fputs("Scan failed: \(error.localizedDescription)\n", stderr)
    exit(2)
}

""";

    public override string ApplicabilityScope => "macOS,swift";
    public override string SubjectIdentifier => "wifi";
    public string LogAlias => "WiFi Scan (macOS)";

    public override async Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(
        string[] parameters,
        CancellationToken ct = default)
    {
        // Disposed by the using declaration when Apply returns or throws.
        using var operationScope = OperationContext.BeginScope("WiFiScan");

        // The script file is checked, and rewritten if needed, before every scan.
        var scriptPath = await EnsureSwiftScript();

        // Run the Swift script via swift interpreter
        var scanResult = await _virtualCli.ExecuteCommand("swift", scriptPath);

        // The script exits with 1 when CoreWLAN reports no Wi-Fi interface and with 2 when the
        // scan throws; both land here, with the message the script wrote to stderr.
        if (scanResult.ExitCode != 0)
        {
            // Only a null ErrorOutput becomes "unknown error"; an empty or whitespace-only stderr
            // leaves the message empty.
            var error = scanResult.ErrorOutput?.Trim() ?? "unknown error";
            _logger.LogWarning("[{LogAlias}] Swift WiFi scan failed (exit {ExitCode}): {Error}",
                LogAlias, scanResult.ExitCode, error);

            throw new PrerequisitesNotSatisfiedException(
                $"WiFi scan failed: {error}. Ensure Location Services is enabled for Terminal/IDE.");
        }

        // Parse the JSON response
        var networks = ParseScanResponse(scanResult.StandardOutput);

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("[{LogAlias}] Scan returned {Count} networks", LogAlias, networks.Count);
        }

        return new KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>(
            OperationResultStatus.Completed,
            networks);
    }

    public override Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(
        string parameter,
        CancellationToken ct = default) =>
        Apply(parameters: [parameter], ct: ct);

    public override Task<KnowledgeSolutionApplicationResult<IEnumerable<WifiNetworkInformation>>> Apply(
        CancellationToken ct = default) =>
        Apply(parameters: [], ct: ct);

    #region Private Methods

    /// <summary>
    /// Keeps one copy of the script at a fixed path in the user's profile, creating the tools
    /// directory on first use.
    /// </summary>
    private async Task<string> EnsureSwiftScript()
    {
        var toolDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".veltetra",
            "tools");

        var scriptPath = Path.Combine(toolDir, "wifi-scan.swift");

        if (!Directory.Exists(toolDir))
        {
            Directory.CreateDirectory(toolDir);
        }

        // The embedded constant begins with a blank line, so TrimStart makes the file start at
        // "import Foundation"; the same trimmed text is used for both comparing and writing.
        var scriptContent = WifiScanSwiftScript.TrimStart();

        // Update the script if it doesn't exist or differs from the embedded version
        var needsWrite = !File.Exists(scriptPath) ||
                         await File.ReadAllTextAsync(scriptPath) != scriptContent;

        // The check is exact string equality against the whole file, so any edit to the constant
        // causes a rewrite on the next scan, and a matching file is read in full but left
        // untouched.
        if (needsWrite)
        {
            await File.WriteAllTextAsync(scriptPath, scriptContent);
        }

        return scriptPath;
    }

    private List<WifiNetworkInformation> ParseScanResponse(string jsonOutput)
    {
        var results = new List<WifiNetworkInformation>();

        // Blank stdout gives an empty list. Malformed JSON makes JsonDocument.Parse throw, and a
        // non-array root makes EnumerateArray throw; both exceptions propagate out of Apply.
        if (string.IsNullOrWhiteSpace(jsonOutput))
        {
            return results;
        }

        using var doc = JsonDocument.Parse(jsonOutput);

        foreach (var element in doc.RootElement.EnumerateArray())
        {
            // GetProperty throws when a field is absent, so every element must carry all four keys
            // the Swift NetworkInfo struct encodes.
            var ssid = element.GetProperty("ssid").GetString() ?? string.Empty;
            var bssid = element.GetProperty("bssid").GetString() ?? string.Empty;
            // RssiToSignalStrength tests lower bounds from the top down and the first match wins:
            // -55 fails -40 and -50, meets -60, and scores 3, while anything below -67 scores 1.
            var rssi = element.GetProperty("rssi").GetInt32();
            var security = element.GetProperty("security").GetString() ?? string.Empty;

            // Open networks carry the "Open" security label
            var isOpen = security.Equals("Open", StringComparison.OrdinalIgnoreCase);

            // Convert RSSI to approximate signal strength (1-5)
            var signalStrength = RssiToSignalStrength(rssi);

            // Open networks get an empty encryption type; every other network keeps the script's
            // label, such as "WPA2" or "Unknown".
            results.Add(new WifiNetworkInformation(
                bssid: bssid,
                ssid: ssid,
                isOpen: isOpen,
                signalStrength1to5: signalStrength,
                encryptionType: isOpen ? string.Empty : security));
        }

        return results;
    }

    // Maps typical RSSI values to a 1-5 scale
    private static int RssiToSignalStrength(int rssi) => rssi switch
    {
        >= -40 => 5,
        >= -50 => 4,
        >= -60 => 3,
        >= -67 => 2,
        _ => 1
    };

    #endregion
}
