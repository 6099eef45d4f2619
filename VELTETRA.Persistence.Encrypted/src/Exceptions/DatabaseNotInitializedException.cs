namespace VELTETRA.Persistence.Encrypted.Exceptions;

/// <summary>
/// Thrown when a connection is requested before the master password has opened the database.
/// </summary>
public class DatabaseNotInitializedException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so handlers catching that type also catch this one.
    /// </summary>
    public DatabaseNotInitializedException(string message) : base(message)
    {
    }
}
