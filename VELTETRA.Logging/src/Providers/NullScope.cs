/*
 * Provides one shared disposable object whose Dispose does nothing.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Logging.Services;

namespace VELTETRA.Logging.Providers;

internal class NullScope : IDisposable
{
    public static NullScope Instance { get; } = new();
    public void Dispose() { }
}
