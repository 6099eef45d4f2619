/*
 * Answers whether a directory exists at the path given as the first parameter, by calling
 * Directory.Exists synchronously; extra parameters and the cancellation token are ignored.
 */
using VELTETRA.Meta;
using System.Web;

namespace VELTETRA.Utils.FileSystem.AnswerProviders;

public class DoesDirectoryExistAnswerProvider : IIsTrueAnswerProvider
{
    /// <summary>
    /// Without parameters there is no path to test, so these overloads always throw.
    /// </summary>
    public Task<bool> IsTrueAsync() => throw new ArgumentOutOfRangeException("Supplied parameters array does not contain at least one argument. Without it there is nothing to check for existence.");


    public Task<bool> IsTrueAsync(CancellationToken ct = default) => throw new ArgumentOutOfRangeException("Supplied parameters array does not contain at least one argument. Without it there is nothing to check for existence.");


    public Task<bool> IsTrueAsync(string[]? parameters = null, CancellationToken ct = default)
    {
        if (parameters == null || parameters.Length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Supplied parameters array does not contain at least one argument. Without it there is nothing to check for existence.");
        }

        string fileName = parameters[0];

        return Task.FromResult(Directory.Exists(fileName));
    }


    /// <summary>
    /// A null parameter becomes a one-element array, which passes the length check, and
    /// Directory.Exists returns false for null.
    /// </summary>
    public Task<bool> IsTrueAsync(string parameter = null, CancellationToken ct = default) => this.IsTrueAsync(new string[] { parameter }, ct);
}
