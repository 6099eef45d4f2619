/*
 * Two abstract bases for solutions whose Action is fixed to "RetrieveState": the non-generic one
 * returns a result with only a status and optional text, while the generic one returns a result
 * that also carries a value of type T. Subclasses supply the scope, the subject and all three
 * Apply overloads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Common;

public abstract class ComplexStateRetrievalSolution : IKnowledgeSolution
{
    public abstract string ApplicabilityScope { get; }

    public abstract string SubjectIdentifier { get; }

    public string Action => "RetrieveState";

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(string[] parameters, CancellationToken ct = default);

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(string parameter, CancellationToken ct = default);

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(CancellationToken ct = default);
}

/// <summary>
/// Implements IKnowledgeSolution&lt;T&gt; rather than IKnowledgeSolution, so it cannot be passed
/// where the non-generic interface is expected.
/// </summary>
public abstract class ComplexStateRetrievalSolution<T> : IKnowledgeSolution<T>
{
    public abstract string ApplicabilityScope { get; }
    public abstract string SubjectIdentifier { get; }

    public string Action => "RetrieveState";

    public abstract Task<KnowledgeSolutionApplicationResult<T>> Apply(string[] parameters, CancellationToken ct = default);

    public abstract Task<KnowledgeSolutionApplicationResult<T>> Apply(string parameter, CancellationToken ct = default);

    public abstract Task<KnowledgeSolutionApplicationResult<T>> Apply(CancellationToken ct = default);
}
