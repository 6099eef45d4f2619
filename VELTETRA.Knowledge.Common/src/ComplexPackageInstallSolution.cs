using System;
using System.Threading;
using System.Threading.Tasks;
using VELTETRA.Common;

namespace VELTETRA.Knowledge.Common;

/// <summary>
/// Base for package installation solutions. Subclasses supply scope, subject and all three Apply
/// overloads, while the action name stays fixed.
/// </summary>
public abstract class ComplexPackageInstallSolution : IKnowledgeSolution
{
    public abstract string ApplicabilityScope { get; }

    /// <summary>
    /// The subject of this solution. E.g. if the solution targets the MacOS Homebrew package manager, this would be "Homebrew".
    /// </summary>
    public abstract string SubjectIdentifier { get; }

    public string Action => "InstallPackage";

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(string[] parameters,
        CancellationToken ct = default);

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(string parameter, CancellationToken ct = default);

    public abstract Task<KnowledgeSolutionApplicationResult> Apply(CancellationToken ct = default);
}
