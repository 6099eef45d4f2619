/*
 * Holds a package operation's outcome as a status plus optional free-text detail, both public
 * fields that can be set after construction.
 */
using VELTETRA.Common;

namespace VELTETRA.Utils.OperatingSystems.Common;

/// <inheritdoc cref="OperationResult"/>
public class PackageOperationResult
{
    public OperationResultStatus Status;

    public string AdditionalInformation;

    public PackageOperationResult()
    {
    }

    /// <summary>
    /// When omitted, the additional information stays null.
    /// </summary>
    public PackageOperationResult(OperationResultStatus status, string additionalInformation = null)
    {
        Status = status;
        AdditionalInformation = additionalInformation;
    }
}
