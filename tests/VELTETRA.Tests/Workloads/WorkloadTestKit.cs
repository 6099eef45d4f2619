/*
 * Base class for the workload tests. Each test instance gets its own temp folder and environment
 * overrides, and Dispose undoes both. Build wires the same modules the program uses, with an
 * in-memory database path under Temp, null loggers and an optional extra registration step. Every
 * container it builds is kept, then shut down and disposed at the end of the test.
 */
using System.Net;
using System.Net.Sockets;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VELTETRA.Persistence.Encrypted;
using VELTETRA.Persistence.Encrypted.DI;
using VELTETRA.Workloads;
using VELTETRA.Workloads.DI;

namespace VELTETRA.Tests.Workloads;

/// <summary>These tests set HOME and PATH for the processes they start, so they run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class WorkloadsCollection
{
    /// <summary>
    /// The three workload test classes join this collection through their Collection attributes.
    /// </summary>
    public const string Name = "Workloads";
}

/// <summary>
/// Builds the container the way the program joins the parts (persistence + workloads), with
/// the databases, HOME and workload folders in a temp dir, and the stand-ins of stubs/bin first on PATH.
/// </summary>
public abstract class WorkloadTestKit : IDisposable
{
    /// <summary>
    /// Holds the first value seen for each variable, so Dispose can restore the state from before
    /// the test.
    /// </summary>
    private readonly Dictionary<string, string?> _savedEnv = new();
    private readonly List<IContainer> _containers = new();

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    protected string Temp { get; } = Directory.CreateTempSubdirectory("veltetra-workloads-").FullName;

    protected WorkloadTestKit()
    {
        // Walks up from the output folder until one containing stubs/bin is found.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "bin"))) stubs = Path.GetDirectoryName(stubs)!;
        SetEnv("HOME", Path.Combine(Temp, "home"));
        // Putting stubs/bin first means commands there are found before any with the same name
        // elsewhere on PATH, and ":" is the Unix separator.
        SetEnv("PATH", Path.Combine(stubs, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        SetEnv("VELTETRA_STUB_HF_ROOT", Path.Combine(Temp, "hub"));
        // Cleared so the factory uses its default strategy unless a test sets one.
        SetEnv("VELTETRA_DOWNLOAD_STRATEGY", null);
    }

    protected void SetEnv(string name, string? value)
    {
        // TryAdd keeps only the first saved value, so setting a variable twice still restores its
        // original value.
        _savedEnv.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    protected IContainer Build(Action<ContainerBuilder>? configure = null)
    {
        var builder = new ContainerBuilder();
        // Every container in a test shares Temp/data, which lets a later container load what an
        // earlier one stored.
        builder.RegisterInstance<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Persistence:DatabasePath"] = Path.Combine(Temp, "data") })
            .Build());
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterModule<EncryptedPersistenceModule>();
        builder.RegisterModule<WorkloadModule>();
        // Runs after both modules, so a test's registrations replace the defaults.
        configure?.Invoke(builder);
        var container = builder.Build();
        // Every container opens its databases with the same password, so later containers in the
        // same test can read them.
        container.Resolve<EncryptedDatabaseConnectionManager>().Initialize("workloads-test-password");
        _containers.Add(container);
        return container;
    }


    public void Dispose()
    {
        foreach (var container in _containers)
        {
            // Workload processes are shut down before the container is disposed, and Dispose waits
            // for this because it is synchronous.
            container.Resolve<IWorkloadManager>().ShutdownAllAsync().GetAwaiter().GetResult();
            container.Dispose();
        }
        foreach (var (name, value) in _savedEnv) Environment.SetEnvironmentVariable(name, value);
        // An IOException while deleting the folder is ignored, so it cannot fail the test.
        try { Directory.Delete(Temp, recursive: true); } catch (IOException) { }
    }
}
