/*
 * Runs one external command with stdout and stderr redirected and no shell, and turns a non-zero
 * exit code into an InvalidOperationException that carries the command line and the trimmed
 * stderr; the Linux and macOS configurators call it once per configuration step.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Networking.WireGuard.Platform;

/// <summary>
///     Runs one configuration command; a non-zero exit is reported as an error with the command's stderr.
/// </summary>
internal static class InterfaceCommand
{
    public static async Task RunAsync(ILogger logger, string fileName, string[] arguments, CancellationToken ct)
    {
        var commandLine = $"{fileName} {string.Join(' ', arguments)}";
        logger.LogDebug("Running {Command}", commandLine);

        var psi = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi)!;
        // The stdout read starts before stderr is awaited, so both pipes drain at the same time; a
        // child that filled one pipe while only the other was read would block.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = await process.StandardError.ReadToEndAsync(ct);
        await stdout;
        await process.WaitForExitAsync(ct);

        if (process.ExitCode != 0)
            throw new InvalidOperationException($"'{commandLine}' failed with exit code {process.ExitCode}: {stderr.Trim()}");
    }
}
