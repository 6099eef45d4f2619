using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;
using VELTETRA.Utils.Cli;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace VELTETRA.Knowledge.Networking.Linux;

/// <summary>
/// NetworkManager (nmcli) WiFi scanning strategy for Linux.
/// Uses 'nmcli device wifi list' command to discover visible WiFi networks.
/// </summary>
public class NmcliWifiScanStrategy : IWifiNetworkScanStrategy
{
    private readonly VirtualCli _virtualCli;
    private readonly ILogger _logger;

    public string Name => "nmcli";
    public string[] RequiredTools => new[] { "network-manager" };

    /// <summary>
    /// Constructor with dependency injection of CLI tool and logger.
    /// </summary>
    /// <param name="virtualCli">CLI tool abstraction for system commands</param>
    /// <param name="logger">Logger instance</param>
    public NmcliWifiScanStrategy(VirtualCli virtualCli, ILogger<NmcliWifiScanStrategy> logger)
    {
        _virtualCli = virtualCli;
        _logger = logger;
    }

    /// <summary>
    /// Retrieve visible WiFi networks using nmcli command.
    /// Parses nmcli output containing SSID, BSSID, signal strength, and security info.
    /// Triggers a rescan first to ensure fresh results before listing.
    /// </summary>
    public async Task<IEnumerable<WifiNetworkInformation>> RetrieveAsync(string[] parameters, CancellationToken ct = default)
    {
        // The first parameter is the interface name. The character whitelist limits it to letters,
        // digits and _ . : @ - before it is placed in the nmcli arguments.
        if (parameters == null || parameters.Length == 0)
            throw new ArgumentException("Interface name is required as first parameter", nameof(parameters));

        string interfaceName = parameters[0];

        if (!string.IsNullOrEmpty(interfaceName) && !Regex.IsMatch(interfaceName, @"^[A-Za-z0-9_.:@-]+$"))
            throw new ArgumentException("Interface name contains invalid characters", nameof(parameters));

        using (var _ = VELTETRA.Logging.Operations.OperationContext.BeginScope("NmcliScan"))
        {
            // Step 1: Trigger WiFi rescan to get fresh results
            var rescanCommand = $"device wifi rescan ifname {interfaceName}";
            var rescanResult = await _virtualCli.ExecuteCommand("nmcli", rescanCommand);

            // A failed rescan is only logged, and the listing still runs on the scan data nmcli
            // already holds.
            if (rescanResult.ExitCode != 0)
            {
                _logger.LogWarning($"[{Name}] WiFi rescan returned exit code {rescanResult.ExitCode}. Proceeding with existing scan data.");
            }

            // Wait briefly for scan results to stabilize
            await Task.Delay(1000, ct);

            // Step 2: List WiFi networks with detailed information including MODE
            var listCommand = $"--terse --fields SSID,BSSID,MODE,CHAN,RATE,SIGNAL,SECURITY device wifi list ifname {interfaceName}";
            var listResult = await _virtualCli.ExecuteCommand("nmcli", listCommand);

            // A failed listing yields an empty sequence rather than an exception.
            if (listResult.ExitCode != 0)
            {
                _logger.LogError($"[{Name}] Command 'nmcli {listCommand}' failed with exit code {listResult.ExitCode}: {listResult.ErrorOutput}");
                return Enumerable.Empty<WifiNetworkInformation>();
            }

            // Parse nmcli output and return WiFi networks
            return ParseNmcliOutput(listResult.StandardOutput ?? string.Empty);
        }
    }
    /// <summary>
    /// The single parameter is taken as the interface name.
    /// </summary>
    public Task<IEnumerable<WifiNetworkInformation>> RetrieveAsync(string parameter, CancellationToken ct = default)
    {
        return RetrieveAsync(new[] { parameter }, ct);
    }

    public Task<IEnumerable<WifiNetworkInformation>> RetrieveAsync(CancellationToken ct = default)
    {
        // For nmcli strategy, we need an interface name, cannot auto-detect at this level
        throw new NotImplementedException("Auto-detection of WiFi interface not yet implemented. Please provide interface name as parameter.");
    }

    /// <summary>
    /// Parse nmcli output into WiFi network information objects.
    /// nmcli output format (with fields SSID,BSSID,MODE,CHAN,RATE,SIGNAL,SECURITY):
    /// SSID:BSSID:MODE:CHANNEL:RATE:SIGNAL_PERCENT:SECURITY
    /// Example escaped BSSID: AA:BB:CC:DD:EE:FF
    /// Example escaped SSID: My\:Network
    /// 
    /// Deduplicates networks by SSID, keeping entry with strongest signal.
    /// </summary>
    private IEnumerable<WifiNetworkInformation> ParseNmcliOutput(string output)
    {
        var networks = new List<WifiNetworkInformation>();
        
        if (string.IsNullOrWhiteSpace(output))
            return networks;

        var lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var uniqueNetworks = new Dictionary<string, WifiNetworkInformation>(); // Key: SSID+Security, Value: strongest signal network
        
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            
            // nmcli --terse escapes colons in field values as "\:"
            // Replace escaped colons with a placeholder, split, then restore them
            var escapedContent = line.Replace("\\:", "{{COLON}}");
            // In terse mode a BSSID arrives as AA\:BB\:CC\:DD\:EE\:FF. Without the placeholder
            // step it would split into six fields and push SIGNAL and SECURITY out of position.
            // Empty fields are kept so that positions stay fixed.
            var parts = escapedContent.Split(':', StringSplitOptions.None); // Don't remove empty - we need all fields
            
            // Expected format: SSID:BSSID:MODE:CHAN:RATE:SIGNAL:SECURITY
            // Minimum expected: SSID + BSSID + MODE + signal = 7+ parts
            if (parts.Length < 7)
            {
                _logger.LogWarning($"[{Name}] Skipping malformed line (expected 7 fields, got {parts.Length}): {line}");
                continue;
            }

            // Restore escaped colons in SSID and BSSID
            string ssid = parts[0].Trim().Replace("{{COLON}}", ":");
            string bssid = parts[1].Trim().Replace("{{COLON}}", ":");
            // Everything from the seventh field onward is rejoined as the security text.
            string security = string.Join(":", parts.Skip(6)).Trim(); // Join remaining parts as security string
            // Field index 5 is SIGNAL, a 0-100 percentage.
            string percentStr = parts[5].Trim(); // Signal percentage (95, 88, 72, 45, 52, etc.)

            // Parse signal strength percentage (0-100 scale from nmcli, convert to 1-5)
            if (!int.TryParse(percentStr, out int signalPercent))
            {
                _logger.LogWarning($"[{Name}] Could not parse signal strength from: '{percentStr}' in line: {line}");
                continue;
            }

            // Skip entries with invalid BSSID (which would indicate parsing issues)
            if (string.IsNullOrEmpty(bssid) || bssid == "--")
            {
                _logger.LogDebug($"[{Name}] Skipping network with invalid BSSID: {line}");
                continue;
            }

            // Convert percentage to 1-5 scale using mapping algorithm
            int signalStrength1to5 = PercentToSignal1to5(signalPercent);

            // Networks without security information (empty or '--') are flagged as open
            bool isOpen = string.IsNullOrEmpty(security) || security == "--";

            // Normalize encryption type: extract WPA2, WPA3, or Open from security field
            // Networks without security information get no encryption type
            string encryptionType = isOpen ? string.Empty : NormalizeEncryptionType(security);

            // Create WiFi network information
            var wifiNetwork = new WifiNetworkInformation(
                bssid: bssid,
                ssid: ssid,
                isOpen: isOpen,
                signalStrength1to5: signalStrength1to5,
                encryptionType: encryptionType
            )
            {
                RawSSID = ssid
            };
            
            // Deduplicate: keep entry with strongest signal for each unique (SSID, isOpen) combination
            // This prevents same network appearing multiple times (multiple APs)
            // Entries without SSID are skipped
            if (!string.IsNullOrEmpty(ssid))
            {
                // The key pairs SSID with openness, so an open network and a secured one sharing a
                // name are both kept.
                string key = $"{ssid}|{isOpen}";
                if (uniqueNetworks.ContainsKey(key))
                {
                    // Keep the one with stronger signal
                    if (wifiNetwork.SignalStrength1to5 > uniqueNetworks[key].SignalStrength1to5)
                    {
                        // The comparison uses the 1-5 level, not the percentage, and must be
                        // strictly greater. APs at 85% and 95% both map to 5, so the one listed
                        // first is kept.
                        uniqueNetworks[key] = wifiNetwork;
                    }
                }
                else
                {
                    uniqueNetworks[key] = wifiNetwork;
                }
            }
            else
            {
                // Networks without SSID are not returned
                _logger.LogDebug($"[{Name}] Skipping hidden network with BSSID: {bssid}");
            }
        }
        // Convert deduplicated dictionary to list
        networks.AddRange(uniqueNetworks.Values);
        
        // Filter out networks without SSIDs (hidden networks) from the final output and sort by signal strength descending
        var filteredNetworks = networks
            .Where(n => !string.IsNullOrEmpty(n.SSID))
            .OrderByDescending(n => n.SignalStrength1to5)
            .ThenBy(n => n.SSID ?? string.Empty)
            .ToList();

        
        _logger.LogDebug($"[{Name}] Parsed {filteredNetworks.Count} visible networks from nmcli output");
        return filteredNetworks;
    }

    /// <summary>
    /// Convert nmcli signal percentage (0-100) to 1-5 scale.
    /// Mapping:
    /// 0-19 → 1 (Poor)
    /// 20-39 → 2 (Fair)
    /// 40-59 → 3 (Good)
    /// 60-79 → 4 (Very Good)
    /// 80-100 → 5 (Excellent)
    /// </summary>
    private int PercentToSignal1to5(int percent)
    {
        // Bands are 20 wide, so 79 gives 4 and 80 gives 5. Anything below 20, including 0 and
        // negative values, maps to 1.
        return percent switch
        {
            >= 80 => 5,   // 80-100
            >= 60 => 4,   // 60-79
            >= 40 => 3,   // 40-59
            >= 20 => 2,   // 20-39
            >= 1 => 1,    // 1-19
            _ => 1        // 0 (shouldn't happen, but safe default)
        };
    }

    /// <summary>
    /// Normalize encryption type from nmcli terminology to standard security types.
    /// Accepts WPA, WPA2, WPA3, WEP, and None format.
    /// Actual parsed formats from nmcli: WPA2, WPA1, WPA3 SAE, WEP, --
    /// </summary>
    private string NormalizeEncryptionType(string security)
    {
        if (string.IsNullOrEmpty(security))
            return string.Empty;

        // The order of the tests matters because "WPA2" and "WPA3" also contain "WPA". "WPA2 WPA3"
        // becomes WPA3, "WPA1 WPA2" becomes WPA2, and only bare WPA or WPA1 reaches "WPA".
        // Unrecognised text is returned in its original case.
        string upperSecurity = security.ToUpper();

        // Check for specific WPA3 (most restrictive, check first)
        if (upperSecurity.Contains("WPA3") || upperSecurity.Contains("SAE"))
            return "WPA3";
        
        // Check for WPA2 (second most common)
        if (upperSecurity.Contains("WPA2"))
            return "WPA2";
        
        // Check for WPA (without number - includes WPA1 from nmcli)
        if (upperSecurity.Contains("WPA"))
            return "WPA";
        
        // Check for WEP
        if (upperSecurity.Contains("WEP"))
            return "WEP";
        
        // Return original for unknown formats
        return security;
    }
}
