/*
 * Plain data holder for a host's CPU, memory and GPU details, returned inside results of
 * hardware-capability retrieval solutions.
 */
namespace VELTETRA.Knowledge.Common.DTOs;

public class HostHardwareCapabilities
{
    public string CpuModel { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty; // x64, arm64, etc.
    public long TotalRamMB { get; set; }
    public long AvailableRamMB { get; set; }
    public int CpuCores { get; set; }
    public bool HasGpu { get; set; }
    /// <summary>
    /// Null by default, unlike the string fields above, which start empty.
    /// </summary>
    public string? GpuModel { get; set; }
    public long? GpuMemoryMB { get; set; }
    public bool IsUnifiedMemory { get; set; } // Apple Silicon specific
}
