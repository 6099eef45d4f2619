/*
 * Boots the Core in order. It builds the Autofac container through ConsolePreparator with the
 * listed module assemblies and unlocks the encrypted databases. It then starts network, domain and
 * log-retention background work, loads workloads, and hosts the HTTP routes over the same
 * container. It exits with 1 when the master password is missing or wrong, and with 0 after
 * shutdown once monitors and workloads are stopped.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using VELTETRA.Core;
using VELTETRA.DomainManager.Client;
using VELTETRA.Logging.Services;
using VELTETRA.Networking.State;
using VELTETRA.Persistence.Encrypted;
using VELTETRA.Utils.Console;
using VELTETRA.Workloads;
using VELTETRA.Workloads.Capabilities;

var prep = ConsolePreparator.Prepare("Core", typeof(Program).Assembly,
[
    typeof(VELTETRA.Knowledge.Networking.Linux.DI.KnowledgeNetworkingLinuxModule).Assembly,
    typeof(VELTETRA.Knowledge.OperatingSystems.Linux.DI.KnowledgeOperatingSystemsLinuxModule).Assembly,
    typeof(VELTETRA.Networking.State.Monitoring.MonitoringModule).Assembly,
    typeof(VELTETRA.Persistence.Encrypted.DI.EncryptedPersistenceModule).Assembly,
    typeof(VELTETRA.Workloads.DI.WorkloadModule).Assembly,
    typeof(VELTETRA.Networking.WireGuard.DI.WireGuardModule).Assembly,
    typeof(VELTETRA.HotspotManager.HotspotModule).Assembly,
]);
var container = prep.Container;

// Without a password the databases cannot be opened, so nothing after this point is started.
var masterPassword = container.Resolve<IConfiguration>()["Persistence:MasterPassword"];
if (string.IsNullOrEmpty(masterPassword))
{
    prep.SystemSays("Persistence__MasterPassword is not set: the encrypted databases cannot be unlocked. Set it and start again.");
    return 1;
}
// A SQLiteException from Initialize is taken as a wrong password; any other exception propagates.
try { container.Resolve<EncryptedDatabaseConnectionManager>().Initialize(masterPassword); }
catch (SQLite.SQLiteException)
{
    prep.SystemSays("Persistence__MasterPassword does not unlock the encrypted databases. Start again with the password they were created with.");
    return 1;
}

var stopping = prep.TaskCancellationTokenSource.Token;
var networkMonitor = container.Resolve<HostNetworkStateMonitor>();
var domainMonitor = container.Resolve<DomainManagerStateMonitor>();
// The domain monitor runs only while internet is available; the network monitor's callback starts
// and stops it.
networkMonitor.SetInternetStateChangedCallback(available => { if (available) domainMonitor.Start(); else domainMonitor.Stop(); });
var logRotation = container.Resolve<ILogRotationConfigStore>();
// Retention days are read through a lambda on each use, so changes to the rotation config take
// effect without a restart.
var logRetention = new LogRetentionService(container.Resolve<IOperationLogger>(),
    container.Resolve<ILogger<LogRetentionService>>(), () => logRotation.Get().ClampedRetentionDays);
await networkMonitor.StartAsync(stopping);
await logRetention.StartAsync(stopping);

var workloads = container.Resolve<IWorkloadManager>();
await workloads.LoadAsync();

var builder = WebApplication.CreateBuilder(args);
// The web host resolves from a child scope of the existing container, so route handlers get the
// same singletons the startup code used.
builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
builder.Logging.ClearProviders();
builder.Services.AddSingleton(container.Resolve<ILoggerFactory>());
// Enums are read and written as strings, so a log level travels as "Warning" rather than as a
// number.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
var app = builder.Build();
CoreEndpoints.Map(app);
await app.StartAsync(stopping);

// Capabilities are resumed only after the server is listening.
await container.Resolve<ICapabilityManager>().AutoResumeAsync(stopping);
await app.WaitForShutdownAsync(stopping);

await networkMonitor.StopAsync(CancellationToken.None);
domainMonitor.Stop();
await logRetention.StopAsync(CancellationToken.None);
await workloads.ShutdownAllAsync();
return 0;
