/*
 * Exercises the SQLite-backed logging from the console container: OperationLogger writes and reads
 * back rows by run id, SqliteLoggerProvider filters by category and level, and the rotation config
 * store clamps retention days and makes them readable by a fresh store.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using VELTETRA.Logging.Database;
using VELTETRA.Logging.Providers;
using VELTETRA.Logging.Services;

namespace VELTETRA.Tests.Base;

[Collection("Process state")]
public class LoggingTests(PreparedConsole console)
{
    [Fact]
    public async Task OperationLoggerReadsBackItsRunsRows()
    {
        // The cast is needed to reach RunId, which the interface does not expose.
        var logger = (OperationLogger)console.Container.Resolve<IOperationLogger>();

        await logger.LogOperationAsync("TestOperation", "written by the test", LogLevel.Warning, new { Answer = 42 }, capabilityId: "cap-1");

        // Filtered by Operation because other rows of the same run share the run id.
        var row = Assert.Single(await logger.GetLogsByRunIdAsync(logger.RunId), e => e.Operation == "TestOperation");
        Assert.Equal("written by the test", row.Message);
        Assert.Equal("Warning", row.Level);
        Assert.Contains("42", row.Details);
        Assert.Equal("cap-1", row.CapabilityId);
    }

    [Fact]
    public async Task SqliteProviderPersistsOnlyVeltetraCategories()
    {
        var operationLogger = console.Container.Resolve<IOperationLogger>();
        var provider = new SqliteLoggerProvider(operationLogger, LogLevel.Debug);
        // A unique marker means rows from other tests or earlier runs cannot match.
        var marker = Guid.NewGuid().ToString("N");

        provider.CreateLogger("VELTETRA.Tests").LogInformation("kept {Marker}", marker);
        // An entry under a category outside VELTETRA, and a Trace entry below the provider's Debug
        // level, must both be left out.
        provider.CreateLogger("Acme.Widgets").LogInformation("dropped {Marker}", marker);
        provider.CreateLogger("VELTETRA.Tests").LogTrace("below level {Marker}", marker);

        LogEntry[] rows = [];
        // Rows arrive asynchronously, so the test polls up to 50 times at 100 ms until the kept
        // row shows up; it then waits 300 ms and reads again so that any late rows would make
        // Single fail.
        for (var i = 0; i < 50 && rows.Length == 0; i++)
        {
            await Task.Delay(100);
            rows = (await operationLogger.GetRecentLogsAsync(500)).Where(e => e.Message.Contains(marker)).ToArray();
        }
        await Task.Delay(300);
        rows = (await operationLogger.GetRecentLogsAsync(500)).Where(e => e.Message.Contains(marker)).ToArray();

        Assert.Equal($"kept {marker}", Assert.Single(rows).Message);
    }

    [Theory]
    [InlineData(7, 7)]
    [InlineData(0, LogRotationSettings.MinRetentionDays)]
    [InlineData(100000, LogRotationSettings.MaxRetentionDays)]
    public void LogRotationStoreKeepsClampedRetention(int asked, int kept)
    {
        var store = console.Container.Resolve<ILogRotationConfigStore>();

        // Retention is clamped into [MinRetentionDays, MaxRetentionDays]: 7 stays 7, 0 becomes the
        // minimum and 100000 becomes the maximum.
        store.Update(new LogRotationSettings { RetentionDays = asked });

        Assert.Equal(kept, store.Get().RetentionDays);
        // A new store over the same configuration must see the clamped value, not just the
        // instance that was updated.
        Assert.Equal(kept, new LogRotationConfigStore(console.Container.Resolve<Microsoft.Extensions.Configuration.IConfiguration>()).Get().RetentionDays);
    }
}
