using System;

namespace VELTETRA.Workloads;

/// <summary>
/// Service boundary for writing progress lines to a shared console surface.
/// </summary>
public interface IProgressConsoleWriter
{
    void WriteProgress(string message);
    /// <summary>
    /// Dispose the returned object to close the scope opened here.
    /// </summary>
    IDisposable BeginProgressScope();
}
