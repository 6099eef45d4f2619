namespace VELTETRA.Capabilities.AI.API.Persistence;

/// <summary>
/// Token counter abstraction: a named counter that returns the token count of a text.
/// </summary>
public interface ITokenCounter
{
    string Name { get; }
    int Count(string text);
}
