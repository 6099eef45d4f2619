using System;
using System.Threading;
using System.Threading.Tasks;
using VELTETRA.Common.Exceptions;

namespace VELTETRA.Knowledge.Common;

/// <summary>
/// Typed counterpart of IKnowledgeSolution, with the same three Apply overloads. Each overload
/// returns KnowledgeSolutionApplicationResult&lt;T&gt;, which keeps the produced value in Result.
/// That type derives from the non-generic result, so callers can read Status and
/// AdditionalInformation without knowing T.
/// </summary>
public interface IKnowledgeSolution<T> : IHaveApplicabilityScopeAndIdentifier
{
    /// <summary>
    /// What this solution does. For example, for a "Homebrew" subject, this could be "InstallPackage", "UpdateSelf", etc.
    /// </summary>
    /// <remarks>
    /// You cannot solve multiple actions with a single solution, e.g. you cannot have a solution that both installs and updates a package.
    /// </remarks>
    string Action { get; }

    /// <summary>
    /// Apply the solution to the relevant subject.
    /// </summary>
    /// <exception cref="OperationFailedException">If the application of the solution fails, an exception containing the status of the operation should be returned</exception>
    Task<KnowledgeSolutionApplicationResult<T>> Apply(string[] parameters, CancellationToken ct = default);

    /// <summary>
    /// Apply the solution to the relevant subject.
    /// </summary>
    /// <exception cref="OperationFailedException">If the application of the solution fails, an exception containing the status of the operation should be returned</exception>
    Task<KnowledgeSolutionApplicationResult<T>> Apply(string parameter, CancellationToken ct = default);

    /// <summary>
    /// Apply the solution to the relevant subject.
    /// </summary>
    /// <exception cref="OperationFailedException">If the application of the solution fails, an exception containing the status of the operation should be returned</exception>
    Task<KnowledgeSolutionApplicationResult<T>> Apply(CancellationToken ct = default);
}
