/*
 * Runs the host network monitor against a fake device. Each test starts the monitor in a child
 * Autofac scope with its own poll interval and a logger that keeps every formatted line, then
 * edits and saves the device description. The monitor's internet callback fills a
 * BlockingCollection, so TryTake with a timeout both waits for a report and reads its value. The
 * finally blocks stop the monitor so polling does not outlive the device it reads.
 */
using System.Collections.Concurrent;
using Autofac;
using Microsoft.Extensions.Logging;
using VELTETRA.Networking.State;
using VELTETRA.Networking.State.Monitoring;

namespace VELTETRA.Tests.Network;

/// <summary>
/// Joins the Stubs collection, which runs alone because StubDevice rewrites the process-wide PATH
/// and device variables.
/// </summary>
[Collection("Stubs")]
public class NetworkMonitorTests(NetworkContainer network) : IClassFixture<NetworkContainer>
{
    [Fact]
    public async Task MonitorFillsTheStateAndReportsInternetLostAfterTwoPolls()
    {
        using var device = new StubDevice();
        var log = new ListLogger();
        var reports = new BlockingCollection<bool>();
        await using var scope = await StartMonitor(TimeSpan.FromMilliseconds(100), log, reports);
        var monitor = scope.Resolve<HostNetworkStateMonitor>();
        try
        {
            // The first report must say internet is available; only after that is the state
            // checked against the saved description.
            Assert.True(reports.TryTake(out var first, TimeSpan.FromSeconds(60)) && first);
            var state = scope.Resolve<IHostNetworkStateService>().CurrentState;
            Assert.Equal(("Home Net", true), (state.WLANState!.SSID, state.WLANState.InternetAvailable));
            Assert.Equal(("10.20.0.5", true), (state.LANState!.IPAddress, state.LANState.InternetAvailable));

            // Internet is the only field changed, so the next report this test waits for must be
            // the loss.
            device.Description["internet"] = false;
            device.Save();

            Assert.True(reports.TryTake(out var second, TimeSpan.FromSeconds(60)) && !second);
            // Reads through the state object fetched before the change, so this passes only if the
            // monitor updates what that object exposes.
            Assert.False(state.WLANState.InternetAvailable || state.LANState.InternetAvailable);
            var cycles = log.Lines.ToArray();
            var lost = Array.IndexOf(cycles, "[Network Monitor] Internet connectivity lost");
            Assert.True(lost >= 0, string.Join("\n", cycles));
            // Walks back from the loss message to the last line with internet=y and counts the
            // cycle lines between them. For example, cycle internet=y, cycle internet=n, cycle
            // internet=n, then the loss message gives 2: the loss is reported on the second
            // failing poll, not the first.
            Assert.Equal(2, cycles[..lost].Reverse().TakeWhile(l => !l.Contains("internet=y")).Count(l => l.Contains("cycle:")));
        }
        finally
        {
            await monitor.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task MonitorWaitsThePollIntervalAfterAFailedPoll()
    {
        using var device = new StubDevice();
        var log = new ListLogger();
        var reports = new BlockingCollection<bool>();
        await using var scope = await StartMonitor(TimeSpan.FromSeconds(4), log, reports);
        var monitor = scope.Resolve<HostNetworkStateMonitor>();
        try
        {
            Assert.True(reports.TryTake(out _, TimeSpan.FromSeconds(60)));
            // An inactive NetworkManager unit makes the next poll fail.
            device.Description["units"]!["NetworkManager.service"]!["active"] = "inactive";
            device.Save();
            int Errors() => log.Lines.Count(l => l.Contains("An error occurred while updating network state"));

            Assert.True(SpinWait.SpinUntil(() => Errors() > 0, TimeSpan.FromSeconds(60)));
            // Waits 3 s after the first error, less than the 4 s poll interval, so a second error
            // here would mean a retry without waiting the interval.
            await Task.Delay(TimeSpan.FromSeconds(3));

            Assert.Equal(1, Errors());
        }
        finally
        {
            await monitor.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>A scope with the monitor (polling at the given interval, logging to the given log, reporting internet changes to reports), started.</summary>
    private async Task<ILifetimeScope> StartMonitor(TimeSpan pollInterval, ListLogger log, BlockingCollection<bool> reports)
    {
        // A child scope, so the poll interval and logger apply only to this test and are dropped
        // with the scope.
        var scope = network.Container.BeginLifetimeScope(b =>
        {
            b.RegisterModule(new MonitoringModule { PollInterval = pollInterval });
            // Registered in the child scope, where it overrides the logger the shared container
            // would give the monitor.
            b.RegisterInstance<ILogger<HostNetworkStateMonitor>>(log);
        });
        var monitor = scope.Resolve<HostNetworkStateMonitor>();
        // Set before StartAsync, so reports from the first poll already reach the collection.
        monitor.SetInternetStateChangedCallback(reports.Add);
        await monitor.StartAsync(CancellationToken.None);
        return scope;
    }

    private sealed class ListLogger : ILogger<HostNetworkStateMonitor>
    {
        /// <summary>
        /// A concurrent queue, because lines are added while the test reads them.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level is enabled, so error lines reach Lines too.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Lines.Enqueue(formatter(state, exception));
    }
}
