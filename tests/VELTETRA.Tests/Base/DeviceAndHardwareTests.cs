/*
 * Checks hardware detection and the identity file against the real machine through the console
 * container. The "Process state" collection runs these tests one at a time, which matters because
 * the identity test changes the process working directory.
 */
using System.Diagnostics;
using System.Numerics;
using Autofac;
using VELTETRA.Device;
using VELTETRA.Knowledge.Common;

namespace VELTETRA.Tests.Base;

[Collection("Process state")]
public class DeviceAndHardwareTests(PreparedConsole console)
{
    [Fact]
    public async Task HostHardwareDescribesThisMachine()
    {
        var caps = (await console.Container.Resolve<IHostHardwareCapabilitiesRetrievalSolution>().Apply()).Result;

        // The core count must equal the number of set bits in the affinity mask; for example, mask
        // 0b1111 gives 4.
        Assert.Equal(BitOperations.PopCount((ulong)Process.GetCurrentProcess().ProcessorAffinity), caps.CpuCores);
        // The first /proc/meminfo line is "MemTotal: N kB", and field [1] is N; integer division
        // by 1024 gives MB, so 16384000 kB becomes 16000.
        var memTotalKb = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal(memTotalKb / 1024, caps.TotalRamMB);
        Assert.False(string.IsNullOrEmpty(caps.CpuModel));
    }

    [Fact]
    public void IdentityReadsAndWritesTheIdentityFile()
    {
        var previous = Environment.CurrentDirectory;
        // Identity reads and writes its file in the working directory, so the test moves into an
        // empty temp folder and restores the old directory in finally.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("veltetra-identity-").FullName;
        try
        {
            // Registering Identity in a child scope makes each Resolve build a new instance, so
            // the second one must read what the first one persisted.
            using var scope = console.Container.BeginLifetimeScope(b => b.RegisterType<Identity>());
            var fresh = scope.Resolve<Identity>();
            // With no identity file, the id part after the last ';' is empty.
            Assert.Equal("SOFTWARE;Unknown;", fresh.InstanceIdentityString);

            fresh.UniqueId = "abc123";
            fresh.PersistUniqueId();

            Assert.Equal("SOFTWARE;Unknown;abc123", scope.Resolve<Identity>().InstanceIdentityString);
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
    }
}
