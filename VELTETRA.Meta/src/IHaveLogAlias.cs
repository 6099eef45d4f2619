/*
 * Lets a type expose the short name it is logged under.
 */
namespace VELTETRA.Meta;

public interface IHaveLogAlias
{
    public string LogAlias { get; }
}
