/*
 * Result types returned by Apply: the base holds a status and optional text, and the generic
 * subclass adds a typed Result value.
 */
using VELTETRA.Common;

namespace VELTETRA.Knowledge.Common;

public class KnowledgeSolutionApplicationResult
{
    public OperationResultStatus Status;
    
    public string? AdditionalInformation;

    /// <summary>
    /// Leaves Status at its default value and AdditionalInformation null.
    /// </summary>
    public KnowledgeSolutionApplicationResult()
    {
    }

    public KnowledgeSolutionApplicationResult(OperationResultStatus status, string? additionalInformation = null)
    {
        Status = status;
        AdditionalInformation = additionalInformation;
    }
}

public class KnowledgeSolutionApplicationResult<T> : KnowledgeSolutionApplicationResult
{
    /// <summary>
    /// Stays default(T) when the parameterless constructor is used.
    /// </summary>
    public T Result;

    public KnowledgeSolutionApplicationResult()
    {
    }

    public KnowledgeSolutionApplicationResult(OperationResultStatus status, T result,
        string? additionalInformation = null) : base(status, additionalInformation)
    {
        Result = result;
    }
}
