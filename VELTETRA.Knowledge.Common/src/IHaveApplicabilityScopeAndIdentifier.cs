namespace VELTETRA.Knowledge.Common;

/// <summary>
/// IKnowledgeSolution, IKnowledgeSolution&lt;T&gt; and IHostHardwareCapabilitiesRetrievalSolution
/// all extend this interface. Scope and subject can therefore be read from any of them through this
/// one interface type.
/// </summary>
public interface IHaveApplicabilityScopeAndIdentifier
{
    /// <summary>
    /// The applicability scope for the class/solution.
    /// For solutions:
    /// - If it is 'Any', this solution is applicable for any subject and can apply to any machine, regardless of architecture, capabilities or operating system
    /// - If it is the same as 'SubjectIdentifier', this solution is applicable only for that subject, regardless of architecture, capabilities or operating system
    /// - If it is a string prefixed by 'OS:', this solution is applicable only for the specified operating system
    /// - If it is a string prefixed by 'ARCH:', this solution is applicable only for the specified architecture
    /// - If it is a string prefixed by 'CAPABILITIES:', this solution is applicable only for machines with the specified capabilities
    ///
    /// Multiple conditions can be combined with a comma, e.g. 'OS:Windows,ARCH:x64'
    /// </summary>
    string ApplicabilityScope { get; }
    
    /// <summary>
    /// The subject of this solution. E.g. if the solution targets the MacOS Homebrew package manager, this would be "Homebrew".
    /// </summary>
    string SubjectIdentifier { get; }
}
