/*
 * Scans for Wi-Fi networks on Linux by running `iw dev <interface> scan` piped through `jc
 * --iw-scan`, and turns the JSON that `jc` prints into `WifiNetworkInformation` records.
 * `RetrieveAsync` checks the interface name, runs the pipe through `VirtualCli`, logs any non-zero
 * exit, and then hands standard output to `ParseScanResponse`. The parser decodes each entry's
 * SSID, maps its signal to a 1–5 level, and derives security and an encryption label. It keeps one
 * entry per SSID and open/secured pair, and returns them strongest first.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Knowledge.Networking.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;
using VELTETRA.Logging.Operations;
using VELTETRA.Utils.Cli;
using System.Text.Json;

namespace VELTETRA.Knowledge.Networking.Linux;

public class IwJcWifiScanStrategy : IWifiNetworkScanStrategy
{
    private readonly VirtualCli _virtualCli;
    private readonly ILogger _logger;

    /// <summary>
    /// Every log message from this class starts with this name in brackets.
    /// </summary>
    public string Name => "iw + jc";
    /// <summary>
    /// These are the two executables that the piped command in `RetrieveAsync` calls.
    /// </summary>
    public string[] RequiredTools => ["iw", "jc"];

    public IwJcWifiScanStrategy(VirtualCli virtualCli, ILogger<IwJcWifiScanStrategy> logger)
    {
        _virtualCli = virtualCli;
        _logger = logger;
    }

    public async Task<IEnumerable<WifiNetworkInformation>> RetrieveAsync(string[] parameters, CancellationToken ct = default)
    {
        if (parameters == null || parameters.Length == 0)
            throw new ArgumentException("Interface name is required as first parameter", nameof(parameters));

        // Only the first element is used; any further parameters are ignored.
        var interfaceName = parameters[0];

        // Only plain interface names may reach the shell command
        if (string.IsNullOrEmpty(interfaceName) ||
            !System.Text.RegularExpressions.Regex.IsMatch(interfaceName, @"^[A-Za-z0-9_.:@-]+$"))
        {
            // A rejected name is logged and yields an empty result instead of an exception, so
            // callers cannot tell it apart from a scan that found nothing.
            _logger.LogError($"[{Name}] Invalid interface name '{interfaceName}', WiFi scan skipped.");
            return new List<WifiNetworkInformation>();
        }

        // The `using` declaration disposes the scope when the method returns, so it covers both
        // the command and the parsing.
        using var operationScope = OperationContext.BeginScope("IwJcScan");

        var command = $"iw dev {interfaceName} scan | jc --iw-scan";
        // The whole string, pipe included, goes to `VirtualCli` as one command, which is why the
        // interface name is checked against the character whitelist first.
        var commandResult = await _virtualCli.ProcessCommandWithAPipe(command, true, true);
        var scanResponse = commandResult.StandardOutput;

        // Log the command result for debugging
        if (commandResult.ExitCode != 0)
        {
            if (!string.IsNullOrEmpty(commandResult.ErrorOutput))
            {
                // Check for permission issues specifically
                if (commandResult.ErrorOutput.Contains("Operation not permitted") ||
                    commandResult.ErrorOutput.Contains("Permission denied") ||
                    commandResult.ErrorOutput.Contains("Not permitted"))
                {
                    _logger.LogWarning($"[{Name}] Permission denied for WiFi scanning on interface {interfaceName}. " +
                        $"Command '{command}' failed with: {commandResult.ErrorOutput}. " +
                        "Consider running with appropriate permissions or using 'sudo'.");
                }
                else
                {
                    _logger.LogError($"[{Name}] Command '{command}' failed with exit code {commandResult.ExitCode}: {commandResult.ErrorOutput}");
                }
            }
            else
            {
                _logger.LogError($"[{Name}] Command '{command}' failed with exit code {commandResult.ExitCode} but no error output was provided");
            }
        }

        // Output is parsed even after a non-zero exit, so partial output can still produce
        // results. Null output becomes empty text, and the parser returns an empty list for it.
        return ParseScanResponse(scanResponse ?? string.Empty);
    }

    /// <summary>
    /// A single name is wrapped in an array. A null argument therefore becomes `[null]`, which
    /// passes the array check, fails the name check, and returns an empty list.
    /// </summary>
    public Task<IEnumerable<WifiNetworkInformation>> RetrieveAsync(string parameter, CancellationToken ct = default)
    {
        return RetrieveAsync(new[] { parameter }, ct);
    }

    public Task<IEnumerable<WifiNetworkInformation>> RetrieveAsync(CancellationToken ct = default)
    {
        // This overload always throws, so callers must go through one of the overloads that takes
        // an interface name.
        throw new NotImplementedException("Auto-detection of WiFi interface not yet implemented. Please provide interface name as parameter.");
    }

    private IEnumerable<WifiNetworkInformation> ParseScanResponse(string scanResponse)
    {
        if (string.IsNullOrWhiteSpace(scanResponse))
        {
            return new List<WifiNetworkInformation>();
        }

        object[] scanList;

        try
        {
            // Each element comes back as a boxed `JsonElement`. The loop below reaches its
            // `GetProperty` and `TryGetProperty` methods through `dynamic`.
            scanList = JsonSerializer.Deserialize<object[]>(scanResponse);
        }
        catch (JsonException ex)
        {
            _logger.LogError($"[{Name}] Failed to parse scan response as JSON. This may indicate permission issues or command failure. Response: '{scanResponse}'. Error: {ex.Message}");
            return new List<WifiNetworkInformation>();
        }

        // Text that is valid JSON but is the literal `null` lands here instead of in the catch
        // above, and it throws rather than returning an empty list.
        if (scanList == null) throw new Exception("Data is null after attempt to parse wifi data scan response.");

        // The keys have the form "SSID|isOpen". A secured and an open network with the same name
        // therefore stay as separate entries.
        var networkMap = new Dictionary<string, WifiNetworkInformation>();
        var networkList = new List<WifiNetworkInformation>();

        // Parse the detailed scan output using the jc library to make it more structured
        // according to the specified output format
        foreach (dynamic obj in scanList)
        {
            // `bssid` is required: if an entry has no such property, `GetProperty` throws and the
            // whole parse fails.
            var bssid = obj.GetProperty("bssid").GetString() ?? string.Empty;

            var ssid = string.Empty;
            var rawSsid = string.Empty;

            // When the property is missing, both SSID values stay empty and the entry is treated
            // as hidden.
            if (obj.TryGetProperty("ssid", out JsonElement ssidData))
            {
                switch (ssidData.ValueKind)
                {
                    case JsonValueKind.String:
                        var rawSsidString = ssidData.GetString();
                        if (!string.IsNullOrEmpty(rawSsidString))
                        {
                            // Check if the SSID consists only of null bytes (hidden network)
                            if (IsNullByteSSID(rawSsidString))
                            {
                                ssid = string.Empty;
                                rawSsid = string.Empty;
                            }
                            else
                            {
                                // `RawSSID` keeps the escaped text as `jc` printed it, while
                                // `SSID` holds the decoded form.
                                rawSsid = rawSsidString;
                                // Decode escaped bytes in the SSID (like \x20 for space)
                                ssid = DecodeEscapedBytes(rawSsidString);
                            }
                        }
                        break;
                    case JsonValueKind.Number:
                        // A purely numeric SSID can arrive as a JSON number, so it is turned back
                        // into text.
                        ssid = ssidData.GetDouble().ToString();
                        rawSsid = ssid;
                        break;
                    case JsonValueKind.Null:
                    default:
                        ssid = string.Empty;
                        rawSsid = string.Empty;
                        break;
                }
            }

            // `signal_dbm` is required as a number, just as `bssid` is required above.
            var signal = obj.GetProperty("signal_dbm").GetDouble();
            int signalLevel1to5 = Signal1to5(signal);

            // Determine if this is a secured network
            var isSecuredNetwork = false;
            var encryption = string.Empty;

            // A missing or empty suite string means the network counts as open. The value is read
            // with `GetString`, so it must be a JSON string or null.
            if (obj.TryGetProperty("authentication_suites", out JsonElement authSuites))
            {
                var authString = authSuites.GetString();
                isSecuredNetwork = !string.IsNullOrEmpty(authString);
                // Extract encryption type from authentication suites
                if (isSecuredNetwork && authString != null)
                {
                    encryption = NormalizeEncryptionType(authString);
                }
            }

            // The third argument is the open flag, which is the reverse of `isSecuredNetwork`.
            var networkInfo = new WifiNetworkInformation(
                bssid,
                ssid,
                !isSecuredNetwork,
                signalLevel1to5,
                encryption);
            networkInfo.RawSSID = rawSsid;

            if (!string.IsNullOrEmpty(ssid))
            {
                // For non-hidden networks, group by SSID and keep strongest signal
                var groupKey = $"{ssid}|{!isSecuredNetwork}";
                if (networkMap.ContainsKey(groupKey))
                {
                    // Strictly greater means that on a tie the access point seen first is kept.
                    // For example, entries at levels 3, 4 and 4 for one SSID end with the first
                    // level-4 entry.
                    if (networkInfo.SignalStrength1to5 > networkMap[groupKey].SignalStrength1to5)
                    {
                        networkMap[groupKey] = networkInfo;
                    }
                }
                else
                {
                    networkMap[groupKey] = networkInfo;
                }
            }
            else
            {
                // For hidden networks (empty SSID), keep them separate by BSSID
                networkList.Add(networkInfo);
            }
        }

        // Add non-hidden networks to the list
        networkList.AddRange(networkMap.Values);

        // Drop networks without SSID, sort by signal strength descending, then by SSID
        return networkList.Where(n => !string.IsNullOrEmpty(n.SSID)).OrderByDescending(n => n.SignalStrength1to5).ThenBy(n => n.SSID ?? string.Empty).ToList();
    }

    /// <summary>
    /// Both literal NUL characters and their textual escape "\x00" repeated count as a blank
    /// hidden-network name.
    /// </summary>
    private bool IsNullByteSSID(string ssid)
    {
        if (string.IsNullOrEmpty(ssid)) return false;

        // Check if all characters are null bytes ('\0')
        if (ssid.All(c => c == '\0')) return true;

        // Check common escaped null byte patterns
        if (System.Text.RegularExpressions.Regex.IsMatch(ssid, @"^(\\x00)+$")) return true;

        return false;
    }

    private string NormalizeEncryptionType(string encryptionString)
    {
        if (string.IsNullOrEmpty(encryptionString))
            return string.Empty;

        // Matching is done on an upper-cased copy, so "sae" and "SAE" behave the same.
        var normalized = encryptionString.ToUpper();

        // Check for specific patterns in priority order
        if (normalized.Contains("WPA3") || normalized.Contains("SAE"))
            return "WPA3";

        // The checks run in order, so a mixed suite such as "PSK SAE" becomes WPA3 and not WPA2,
        // and a bare "PSK" becomes WPA2.
        if (normalized.Contains("WPA2") || normalized.Contains("PSK"))
            return "WPA2";

        if (normalized.Contains("WPA"))
            return "WPA";

        if (normalized.Contains("WEP"))
            return "WEP";

        // Text that matches none of the patterns is returned in its original casing, not the
        // upper-cased copy.
        return encryptionString; // Return original if no match found
    }

    private string DecodeEscapedBytes(string input)
    {
        if (!input.Contains(@"\x"))
            return input;

        // Decode escaped byte sequences like \x20 (space), \x21 (!), etc.
        try
        {
            // Replace escaped sequences with actual characters
            var regex = new System.Text.RegularExpressions.Regex(@"\\x([0-9a-fA-F]{2})");
            // Bytes are collected first and decoded once at the end, so a multi-byte UTF-8
            // character split across escapes such as "\xc3\xa9" decodes to a single "é".
            var bytes = new List<byte>();
            var lastIndex = 0;

            foreach (System.Text.RegularExpressions.Match match in regex.Matches(input))
            {
                // Add characters before this match
                if (match.Index > lastIndex)
                {
                    var regularPart = input.Substring(lastIndex, match.Index - lastIndex);
                    // Text between escapes is encoded back to UTF-8 so it can sit in the same byte
                    // stream as the decoded escapes. For example, "My\x20Net" becomes "My", then
                    // 0x20, then "Net", which reads "My Net".
                    bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(regularPart));
                }

                // Add the decoded byte
                var hexValue = match.Groups[1].Value;
                // The pattern allows exactly two hex digits, so the value is always between 0 and
                // 255 and fits in a byte.
                bytes.Add(Convert.ToByte(hexValue, 16));

                // This moves past the four-character escape so that the next gap, or the tail,
                // starts right after it.
                lastIndex = match.Index + match.Length;
            }

            // Add any remaining regular characters
            if (lastIndex < input.Length)
            {
                var remainingPart = input.Substring(lastIndex);
                bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(remainingPart));
            }

            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[{Name}] Failed to decode escaped bytes in SSID '{input}': {ex.Message}");
            // If decoding fails, the escaped text is kept as the SSID and the failure is logged as
            // a warning.
            return input; // Return original string if decoding fails
        }
    }

    /// <summary>
    /// Each threshold is an inclusive lower bound checked from the strongest down. For example, -55
    /// dBm fails the -40 and -50 checks and meets the -60 one, giving 3, while -72 dBm falls
    /// through to 1.
    /// </summary>
    private int Signal1to5(double signal)
    {
        // Convert dBm to 1-5 scale
        return signal switch
        {
            >= -40 => 5, // Excellent
            >= -50 => 4, // Good
            >= -60 => 3, // Fair
            >= -67 => 2, // Poor
            >= -70 => 1, // Very Poor
            _ => 1 // Very Poor
        };
    }
}
