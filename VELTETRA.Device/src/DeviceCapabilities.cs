/*
 * Describes the device: its capabilities, and an identity read from and written to a file named
 * "identity" in the working directory as "type;version;id". The Identity constructor parses that
 * file once when the file-exists provider confirms it is there, and PersistUniqueId writes all
 * three fields back in the same layout. DeviceCapabilitiesService awaits the
 * supported-network-types retrieval and pairs the result with fixed false flags.
 */
using VELTETRA.Networking.Capabilities.DTOs;
using VELTETRA.Knowledge.Common;
using VELTETRA.Utils.FileSystem.AnswerProviders;
using System;
using System.IO;
using System.Threading.Tasks;

namespace VELTETRA.Device;

public class Capabilities
{
    public required SupportedNetworkTypes SupportedNetworkTypes { get; set; }
    public required bool IsMultiUserCapable { get; set; }
    public required bool IsDomainNameBundeled { get; set; }   
}

public class Identity
{
    private readonly DoesFileExistAnswerProvider _doesFileExistsAnswerProvider;
    
    public string InstanceType { get; set; } = "SOFTWARE";
    public string Version { get; set; } = "Unknown";
    public string UniqueId { get; set; } = "";

    /// <summary>
    /// Uses the same semicolon layout the constructor parses and PersistUniqueId writes; the
    /// defaults give "SOFTWARE;Unknown;".
    /// </summary>
    public string InstanceIdentityString => $"{InstanceType};{Version};{UniqueId}";

    public Identity(DoesFileExistAnswerProvider doesFileExistAnswerProvider)
    {
        _doesFileExistsAnswerProvider = doesFileExistAnswerProvider;

        // The async existence check is blocked on synchronously, since a constructor cannot await.
        if (_doesFileExistsAnswerProvider.IsTrueAsync("identity").GetAwaiter().GetResult())
        {
            string[] tokens = File.ReadAllText("identity").Trim().Split(";");

            // Fewer than two tokens keeps every default. For example, "HW;1.2" sets the type and
            // version and leaves UniqueId empty, and tokens past the third are ignored.
            if (tokens.Length >= 2)
            {
                InstanceType = tokens[0];
                Version = tokens[1];

                if (tokens.Length >= 3)
                {
                    UniqueId = tokens[2];
                }
            }
        }
    }

    public bool PersistUniqueId()
    {
        try
        {
            // Overwrites the whole file. Only IOException is turned into false; other exceptions
            // reach the caller.
            File.WriteAllText("identity", $"{InstanceType};{Version};{UniqueId}");
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}

public interface IDeviceCapabilitiesService
{
    Task<Capabilities> GetDeviceCapabilitiesAsync();
}

/// <summary>
/// Ignorant of scanning devices, starting interfaces, applying setup defaults
/// </summary>
public class DeviceCapabilitiesService : IDeviceCapabilitiesService
{
    private readonly ComplexStateRetrievalSolution<SupportedNetworkTypes> _supportedNetworkTypesRetrievalSolution;

    public DeviceCapabilitiesService(ComplexStateRetrievalSolution<SupportedNetworkTypes> supportedNetworkTypesRetrievalSolution)
    {
        _supportedNetworkTypesRetrievalSolution = supportedNetworkTypesRetrievalSolution;
    }

    public async Task<Capabilities> GetDeviceCapabilitiesAsync()
    {
        // Only the network types are queried; both flags are fixed to false.
        return new Capabilities()
        {
            SupportedNetworkTypes = (await _supportedNetworkTypesRetrievalSolution.Apply()).Result!,
            IsMultiUserCapable = false,
            IsDomainNameBundeled = false
        };
    }
}
