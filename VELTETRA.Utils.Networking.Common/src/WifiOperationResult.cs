/*
 * Carries the outcome of a Wi-Fi operation: a status, an optional connection attempt identifier
 * and optional free-text detail, all settable after construction.
 */
using VELTETRA.Common;

namespace VELTETRA.Utils.Networking.Common;

public class WifiOperationResult
{
    public WifiOperationResult() { }

    /// <summary>
    /// Both optional values default to null, so callers can pass the status alone.
    /// </summary>
    public WifiOperationResult(OperationResultStatus status, string? connectionAttemptId = null, string? additionalInformation = null)
    {
        Status = status;
        ConnectionAttemptId = connectionAttemptId;
        AdditionalInformation = additionalInformation;
    }

    public OperationResultStatus Status { get; set; }

    /// <summary>
    /// The identifier of the connection attempt, if any.
    /// </summary>
    public string? ConnectionAttemptId { get; set; }

    public string? AdditionalInformation { get; set; }
}
