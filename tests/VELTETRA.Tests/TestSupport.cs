/*
 * Helpers shared by several test areas: a free loopback port, and the repository root found from
 * the test binaries.
 */
using System.Net;
using System.Net.Sockets;

namespace VELTETRA.Tests;

/// <summary>What several test areas share: a free 127.0.0.1 port, and files of the repository (stubs/).</summary>
public static class TestSupport
{
    public static readonly string RepositoryRoot = FindRepositoryRoot();

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped right away so the caller
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Walks up from the test output directory until a folder holds VELTETRA.sln.
    /// </summary>
    private static string FindRepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "VELTETRA.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
