/*
 * Carries the outcome of an Ethernet operation: a status plus optional free-text detail, both
 * settable after construction.
 */
using VELTETRA.Common;

namespace VELTETRA.Utils.Networking.Common;

public class EthernetOperationResult
{
    public EthernetOperationResult() { }

    /// <summary>
    /// Additional information defaults to null when omitted.
    /// </summary>
    public EthernetOperationResult(OperationResultStatus status, string? additionalInformation = null)
    {
        Status = status;
        AdditionalInformation = additionalInformation;
    }

    public OperationResultStatus Status { get; set; }

    public string? AdditionalInformation { get; set; }
}
