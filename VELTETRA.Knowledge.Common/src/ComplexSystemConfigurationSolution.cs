/*
 * Abstract base for solutions whose Action is fixed to "ConfigureSystem"; subclasses provide the
 * scope, the subject and the three Apply overloads, each returning a result without a typed value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VELTETRA.Knowledge.Common;

public abstract class ComplexSystemConfigurationSolution : IKnowledgeSolution
{
    public abstract string ApplicabilityScope { get; }
    public abstract string SubjectIdentifier { get; }

    /// <summary>
    /// Not virtual, so every subclass reports this same action.
    /// </summary>
    public string Action => "ConfigureSystem";

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(string[] parameters, CancellationToken ct = default);

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(string parameter, CancellationToken ct = default);

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(CancellationToken ct = default);
}
