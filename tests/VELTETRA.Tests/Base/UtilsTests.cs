/*
 * Runs utility resolvers, answer providers and executors from the console container against the
 * real host. It compares platform info with /etc/os-release, checks package state and installs
 * through apt, looks for free ports, runs piped commands without a shell, checks file types, and
 * makes sure a failed global task reaches the caller. The expected values assume an apt-based
 * Linux with bash installed.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Autofac;
using VELTETRA.Common;
using VELTETRA.Meta;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.Console;
using VELTETRA.Utils.FileSystem.AnswerProviders;
using VELTETRA.Utils.Network.AnswerProviders;
using VELTETRA.Utils.OperatingSystems.Common;
using VELTETRA.Utils.Platform.DataObjects;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.Tests.Base;

[Collection("Process state")]
public class UtilsTests(PreparedConsole console)
{
    [Fact]
    public async Task PlatformInfoDescribesThisDebian()
    {
        var platform = await console.Container.Resolve<IArtifactResolver<PlatformInfo>>().ResolveAsync();
        var extended = await console.Container.Resolve<IArtifactResolver<ExtendedPlatformInfo>>().ResolveAsync();
        var osRelease = File.ReadAllText("/etc/os-release");

        Assert.Equal(OS.Linux, platform.OperatingSystem);
        // The detected name and version must match the quoted NAME and VERSION_ID lines of
        // /etc/os-release.
        Assert.Contains($"NAME=\"{extended.ExtendedAttributes.OperatingSystemSelfIdentifiedName}\"", osRelease);
        Assert.Contains($"VERSION_ID=\"{extended.ExtendedAttributes.OperatingSystemSelfIdentifiedVersion}\"", osRelease);
        // Only two architectures are expected: X64 maps to "x86_64" and anything else to
        // "aarch64".
        Assert.Equal(RuntimeInformation.OSArchitecture == Architecture.X64 ? "x86_64" : "aarch64", extended.ExtendedAttributes.OperatingSystemSelfIdentifiedArchitecture);
        Assert.Equal("apt", extended.ExtendedAttributes.PackageManager);
    }

    [Theory]
    [InlineData("bash", true)]
    [InlineData("veltetra-no-such-package", false)]
    public async Task PackageInstalledAnswerFollowsApt(string package, bool installed)
    {
        var provider = console.Container.Resolve<IsPackageInstalledAnswerProvider>();

        Assert.Equal(installed, await provider.IsTrueAsync(package));
    }

    [Fact]
    public async Task InstallingAPackageThatDoesNotExistFails()
    {
        // A package that apt cannot find must give a Failure result.
        var result = await console.Container.Resolve<IInstallPackageExecutor>().Execute("veltetra-no-such-package");

        Assert.Equal(OperationResultStatus.Failure, result.Status);
    }

    [Fact]
    public async Task InstallingAPackageThatIsInstalledSucceeds()
    {
        // Installing the already present bash must still report Success.
        var result = await console.Container.Resolve<IInstallPackageExecutor>().Execute("bash");

        Assert.Equal(OperationResultStatus.Success, result.Status);
    }

    [Fact]
    public async Task ClosestAvailablePortSkipsATakenPort()
    {
        // Port 0 lets the OS pick a free port, which stays taken until the finally block.
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        try
        {
            var taken = ((IPEndPoint)listener.LocalEndpoint).Port;

            Assert.False(await console.Container.Resolve<IsPortAvailableAnswerProvider>().IsTrueAsync(taken.ToString()));
            // The closest available port must lie above the taken one and must test as free.
            var closest = await console.Container.Resolve<ClosestAvailablePortNumberAnswerProvider>().AnswerAsync(taken.ToString());
            Assert.True(closest > taken);
            Assert.True(IsPortAvailableAnswerProvider.IsPortAvailable(closest));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Theory]
    [InlineData("echo hi | tr h j", "ji")]
    [InlineData("echo hi | cat", "hi")]
    public async Task PipedCommandWithoutShellRunsBothPrograms(string command, string output)
    {
        // With wrapShell false the command is split at the pipe and the two programs are joined by
        // VirtualCli; "echo hi | tr h j" gives "ji", compared without a trailing newline.
        var result = await console.Container.Resolve<VirtualCli>().ProcessCommandWithAPipe(command, wrapShell: false);

        Assert.Equal((OperationResultStatus.Success, output), (result.Status, result.StandardOutput));
    }

    [Theory]
    [InlineData("", "Directory")]
    [InlineData(".hidden", "RegularFile")]
    public async Task FileExistsAnswerKnowsTheFilesType(string name, string type)
    {
        // Each case uses its own folder; name "" checks the folder itself as a Directory, and
        // ".hidden" checks the empty file as a RegularFile.
        var directory = Directory.CreateTempSubdirectory("veltetra-exists-").FullName;
        File.WriteAllText(Path.Combine(directory, ".hidden"), "");

        Assert.True(await console.Container.Resolve<DoesFileExistAnswerProvider>().IsTrueAsync([Path.Combine(directory, name), type]));
    }

    [Fact]
    public async Task AFailedGlobalTaskReachesTheCaller()
    {
        // ThrowsAsync needs the exact type, so AwaitGlobalTasks must rethrow the task's own
        // InvalidOperationException rather than a wrapper.
        var results = new ConsolePreparationResults(console.Container.Resolve<IChatSimulator>(), () => { }, console.Container, new CancellationTokenSource());

        await Assert.ThrowsAsync<InvalidOperationException>(() => results.AwaitGlobalTasks([Task.FromException(new InvalidOperationException("failed"))]));
    }
}
