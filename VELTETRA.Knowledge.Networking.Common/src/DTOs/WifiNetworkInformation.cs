/*
 * Holds one Wi-Fi network found by a scan as a plain data object whose properties serialize under
 * the camelCase JSON names in the attributes. The single constructor sets every property and
 * starts RawSSID with the same SSID value.
 */
using System.Text.Json.Serialization;

namespace VELTETRA.Knowledge.Networking.Common.DTOs;

public class WifiNetworkInformation
{
    [JsonPropertyName("bssid")]
    public string BSSID { get; set; }
    
    [JsonPropertyName("ssid")]
    public string SSID { get; set; }
    
    [JsonPropertyName("rawSsid")]
    public string RawSSID { get; set; }
    
    [JsonPropertyName("isOpen")]
    public bool IsOpen { get; set; }
    
    /// <summary>
    /// The range in the name is not checked here, so any int passed to the constructor is stored as
    /// given.
    /// </summary>
    [JsonPropertyName("signalStrength1to5")]
    public int SignalStrength1to5 { get; set; }
    
    [JsonPropertyName("encryptionType")]
    public string EncryptionType { get; set; }

    public WifiNetworkInformation(string bssid, string ssid, bool isOpen, int signalStrength1to5, string encryptionType) 
    {
        BSSID = bssid;
        SSID = ssid;
        // RawSSID and SSID start equal and can differ only if a caller later sets one of them.
        RawSSID = ssid;
        IsOpen = isOpen;
        SignalStrength1to5 = signalStrength1to5;
        EncryptionType = encryptionType;
    }
}
