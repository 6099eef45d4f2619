using Autofac;
using VELTETRA.HotspotManager;
using VELTETRA.Knowledge.OperatingSystems.Linux.DI;
using VELTETRA.Utils.Console;

namespace VELTETRA.Tests.Base;

/// <summary>
/// The container as a console program builds it (ConsolePreparator, with the Core's OS knowledge and hotspot modules), with its data in a temp folder.
/// </summary>
public sealed class PreparedConsole
{
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("veltetra-base-").FullName;

    public IContainer Container { get; }

    public PreparedConsole()
    {
        // Must be set before Prepare, which reads them. "__" is the configuration section
        // separator in environment variables. These settings are process-wide, so the collection
        // below runs without parallelism.
        Environment.SetEnvironmentVariable("Logging__DatabasePath", Path.Combine(DataDirectory, "logs"));
        Environment.SetEnvironmentVariable("Logging__ConfigPath", DataDirectory);
        Container = ConsolePreparator.Prepare("SKBX", typeof(PreparedConsole).Assembly,
            [typeof(KnowledgeOperatingSystemsLinuxModule).Assembly, typeof(HotspotModule).Assembly]).Container;
    }
}

/// <summary>
/// Every class in this collection shares one PreparedConsole and runs one at a time.
/// </summary>
[CollectionDefinition("Process state", DisableParallelization = true)]
public class ProcessStateCollection : ICollectionFixture<PreparedConsole>;
