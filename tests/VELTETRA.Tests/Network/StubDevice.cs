using System.Text.Json.Nodes;
using Autofac;
using VELTETRA.Knowledge.Networking.Linux.DI;
using VELTETRA.Knowledge.OperatingSystems.Linux.DI;
using VELTETRA.Networking.State.Monitoring;
using VELTETRA.Utils.Console;

namespace VELTETRA.Tests.Network;

/// <summary>Tests that put stubs/bin first on PATH and point the stand-ins at a device file run alone.</summary>
[CollectionDefinition("Stubs", DisableParallelization = true)]
public class StubsCollection;

/// <summary>The container as a program joins the network parts (ConsolePreparator with their modules).</summary>
public sealed class NetworkContainer
{
    public IContainer Container { get; }

    public NetworkContainer()
    {
        // Logging's database and config paths go to a fresh temp dir, set before Prepare so they
        // are already in the environment when the container is built.
        var data = Directory.CreateTempSubdirectory("veltetra-network-").FullName;
        Environment.SetEnvironmentVariable("Logging__DatabasePath", Path.Combine(data, "logs"));
        Environment.SetEnvironmentVariable("Logging__ConfigPath", data);
        Container = ConsolePreparator.Prepare("SKBX", typeof(NetworkContainer).Assembly,
        [
            typeof(KnowledgeNetworkingLinuxModule).Assembly,
            typeof(KnowledgeOperatingSystemsLinuxModule).Assembly,
            typeof(MonitoringModule).Assembly
        ]).Container;
    }
}

/// <summary>
/// The fake device of stubs/device.json, copied to a temp folder (where the stand-ins keep their state)
/// and changed by the test; stubs/bin goes first on PATH while it lives.
/// </summary>
public sealed class StubDevice : IDisposable
{
    private static readonly string Stubs = Path.Combine(TestSupport.RepositoryRoot, "stubs");
    /// <summary>
    /// Captured at construction so Dispose can put PATH back exactly as it was.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string _folder = Directory.CreateTempSubdirectory("veltetra-device-").FullName;

    public JsonNode Description { get; } = JsonNode.Parse(File.ReadAllText(Path.Combine(Stubs, "device.json")))!;

    public StubDevice()
    {
        // The ':' separator is for Unix PATH. stubs/bin goes first so its executables shadow
        // same-named ones further along.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + _path);
        Environment.SetEnvironmentVariable("VELTETRA_STUB_DEVICE", Path.Combine(_folder, "device.json"));
        Save();
    }

    /// <summary>
    /// Changes made to Description reach the device file only through this call.
    /// </summary>
    public void Save() => File.WriteAllText(Path.Combine(_folder, "device.json"), Description.ToJsonString());

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        // Null removes the variable instead of leaving it empty.
        Environment.SetEnvironmentVariable("VELTETRA_STUB_DEVICE", null);
        Directory.Delete(_folder, true);
    }
}
