namespace VELTETRA.Common
{
    /// <summary>
    /// Operation status enumeration
    /// </summary>
    public enum OperationResultStatus
    {
        Success,
        Failure,
        FailedUnexpectedly,
        /// <summary>
        /// Completed and Success share the same value, so parsing either name gives the same value
        /// and ToString cannot tell which was meant.
        /// </summary>
        Completed = Success
    }
}
