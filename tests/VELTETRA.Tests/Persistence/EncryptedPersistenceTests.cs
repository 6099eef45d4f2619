/*
 * Checks the encrypted persistence layer through containers built as the program builds them, all
 * pointed at one temp directory. Build registers configuration, null loggers and the persistence
 * and logging modules, then unlocks the databases with the password unless it is given null. A
 * second Build over the same directory acts as a restart: it must read what the first container
 * wrote. Each repository test covers save, read, update and delete. The last tests read raw file
 * headers to tell encrypted databases from plain SQLite.
 */
using System.Text;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SQLite;
using VELTETRA.Logging.DI;
using VELTETRA.Logging.Services;
using VELTETRA.Persistence.Encrypted;
using VELTETRA.Persistence.Encrypted.DI;
using VELTETRA.Persistence.Encrypted.Entities;
using VELTETRA.Persistence.Encrypted.Exceptions;
using VELTETRA.Persistence.Encrypted.Host.Entities;
using VELTETRA.Persistence.Encrypted.Host.Repositories;
using VELTETRA.Persistence.Encrypted.Repositories;

namespace VELTETRA.Tests.Persistence;

public sealed class EncryptedPersistenceTests : IDisposable
{
    /// <summary>
    /// One password for every container, so a later Build can open files an earlier one wrote.
    /// </summary>
    private const string Password = "correct horse battery staple";
    private readonly string _dir = Directory.CreateTempSubdirectory("veltetra-persist-").FullName;
    /// <summary>
    /// Kept so Dispose can release every container before the directory under them is deleted.
    /// </summary>
    private readonly List<IContainer> _containers = new();

    // The container as the program joins it: the module, ILogger<T>, and Persistence:DatabasePath
    // (what the environment variable Persistence__DatabasePath becomes) pointing at a temp dir.
    private IContainer Build(string? password = Password)
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Persistence:DatabasePath"] = _dir,
                ["Logging:DatabasePath"] = Path.Combine(_dir, "logs"),
                ["Logging:ConfigPath"] = _dir,
            }).Build());
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterModule(new EncryptedPersistenceModule());
        builder.RegisterModule(new LoggingModule());
        var container = builder.Build();
        _containers.Add(container);
        // A null password leaves the connection manager uninitialized, which the locked and
        // wrong-password tests need.
        if (password != null)
            container.Resolve<EncryptedDatabaseConnectionManager>().Initialize(password);
        return container;
    }

    public void Dispose()
    {
        // Containers are disposed first; deleting the directory comes after so no database file is
        // still held open.
        _containers.ForEach(c => c.Dispose());
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Config_IsSavedReadUpdatedAndDeleted()
    {
        var repo = Build().Resolve<ISKBXConfigRepository>();

        await repo.SaveConfigAsync(new VELTETRAConfigEntity { SSID = "home", ExternalPort = 8443 });
        var saved = await repo.GetConfigAsync();
        Assert.Equal(("home", 8443), (saved!.SSID, saved.ExternalPort));

        // The second save carries no Id, yet Id and CreatedAt stay the same, so the repository
        // keeps one config row and updates it.
        await repo.SaveConfigAsync(new VELTETRAConfigEntity { SSID = "office" });
        var updated = await repo.GetConfigAsync();
        Assert.Equal((saved.Id, saved.CreatedAt, "office"), (updated!.Id, updated.CreatedAt, updated.SSID));
        // UpdatedAt may equal the first value when both saves fall in the same clock tick, hence
        // greater-or-equal.
        Assert.True(updated.UpdatedAt >= saved.UpdatedAt);

        await repo.DeleteConfigAsync();
        Assert.False(await repo.ConfigExistsAsync());
    }

    [Fact]
    public async Task Secrets_AreUpsertedFoundByKeyAndCategoryAndDeleted()
    {
        var repo = Build().Resolve<ISecretRepository>();

        await repo.SaveSecretAsync("wg.private", "v1", "wireguard", "tunnel key");
        await repo.SaveSecretAsync("api.token", "t1", "api");
        // Saving an existing key with only a value keeps the category and description from the
        // first save, as the next assertion shows.
        await repo.SaveSecretAsync("wg.private", "v2");

        var secret = await repo.GetByKeyAsync("wg.private");
        // EncryptedValue reads back as the plain value given, "v2", not as ciphertext.
        Assert.Equal(("v2", "wireguard", "tunnel key"), (secret!.EncryptedValue, secret.Category, secret.Description));
        Assert.Equal(new[] { "wg.private" }, (await repo.GetByCategoryAsync("wireguard")).Select(s => s.Key));

        Assert.True(await repo.DeleteByKeyAsync("wg.private"));
        // Deleting a missing key returns false rather than throwing.
        Assert.False(await repo.DeleteByKeyAsync("wg.private"));
        Assert.Null(await repo.GetByKeyAsync("wg.private"));
    }

    [Fact]
    public async Task PairedDevices_AreInsertedListedAndUpdated()
    {
        var repo = Build().Resolve<IPairedDeviceRepository>();
        await repo.InsertAsync(new PairedDeviceEntity { DeviceId = "d1", DeviceName = "phone" });
        await repo.InsertAsync(new PairedDeviceEntity { DeviceId = "d2", DeviceName = "laptop", Status = "revoked" });

        // d1 has no status set yet counts as active; the revoked d2 is left out.
        Assert.Equal(new[] { "d1" }, (await repo.GetActiveAsync()).Select(d => d.DeviceId));

        var seen = new DateTime(2025, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        await repo.UpdateWgInfoAsync("d1", "pubkey=", "10.8.0.2");
        await repo.UpdateLastSeenAsync("d1", seen);
        // An unknown device id is ignored by UpdateLastSeenAsync, while UpdateWgInfoAsync throws
        // for one below.
        await repo.UpdateLastSeenAsync("unknown", seen);
        var device = await repo.GetByDeviceIdAsync("d1");
        Assert.Equal(("pubkey=", "10.8.0.2", seen.Ticks), (device!.WgPublicKey, device.WgInnerIp, device.LastSeenAt!.Value.Ticks));

        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.UpdateWgInfoAsync("unknown", "k", "10.8.0.3"));
        Assert.True(await repo.DeleteByDeviceIdAsync("d2"));
        Assert.Single(await repo.GetAllAsync());
    }

    [Fact]
    public async Task WorkloadHosts_AreUpsertedListedTouchedAndDeleted()
    {
        var repo = Build().Resolve<IWorkloadHostRepository>();
        await repo.UpsertAsync(new WorkloadHostEntity { HostId = "remote-1", HostType = "remote" });
        // Upserting the same HostId replaces the row, so one host remains and it carries the later
        // IdentityHash.
        await repo.UpsertAsync(new WorkloadHostEntity { HostId = "remote-1", HostType = "remote", IdentityHash = "ab12" });

        await repo.TouchLastSeenAsync("remote-1");
        var host = Assert.Single(await repo.ListAllAsync());
        Assert.Equal("ab12", host.IdentityHash);
        Assert.NotNull(host.LastSeenAt);

        Assert.True(await repo.DeleteByIdAsync("remote-1"));
        Assert.False(await repo.DeleteByIdAsync("remote-1"));
        Assert.Null(await repo.GetByIdAsync("remote-1"));
    }

    [Fact]
    public async Task WorkloadInstances_LiveInTheEncryptedHostDatabaseAcrossRestarts()
    {
        var repo = Build().Resolve<IWorkloadInstanceRepository>();
        await repo.UpsertAsync(new WorkloadInstanceEntity { InstanceId = "i1", WorkloadId = "ai-api", HostId = "local", State = "Installed" });
        await repo.UpsertAsync(new WorkloadInstanceEntity { InstanceId = "i2", WorkloadId = "ai-sandbox", HostId = "other", State = "Stopped" });
        // The second upsert of i1 overwrites State, Port and ShouldBeRunning instead of adding a
        // row.
        await repo.UpsertAsync(new WorkloadInstanceEntity { InstanceId = "i1", WorkloadId = "ai-api", HostId = "local", State = "Running", Port = 8881, ShouldBeRunning = true });

        var instance = await repo.GetByInstanceIdAsync("i1");
        Assert.Equal(("Running", 8881, true), (instance!.State, instance.Port, instance.ShouldBeRunning));
        // Only i1 belongs to host "local"; i2 is on "other".
        Assert.Equal(new[] { "i1" }, (await repo.ListByHostIdAsync("local")).Select(i => i.InstanceId));
        Assert.True(await repo.DeleteByInstanceIdAsync("i2"));
        Assert.False(await repo.DeleteByInstanceIdAsync("i2"));

        // Restart: the host DB key comes back from the config DB's "local" host row.
        var restarted = Build();
        Assert.NotNull((await restarted.Resolve<IWorkloadHostRepository>().GetByIdAsync("local"))!.HostDbKeyHex);
        Assert.Equal(new[] { "i1" }, (await restarted.Resolve<IWorkloadInstanceRepository>().GetAllAsync()).Select(i => i.InstanceId));
        // The host database lives at hosts/local/host.db under the persistence path and is
        // encrypted like config.db.
        Assert.False(IsPlainSqlite(Path.Combine(_dir, "hosts", "local", "host.db")));
    }

    [Fact]
    public async Task Databases_AreEncryptedAndLockedWithoutTheRightPassword()
    {
        await Build().Resolve<ISecretRepository>().SaveSecretAsync("k", "v");
        Assert.False(IsPlainSqlite(Path.Combine(_dir, "config.db")));

        // The database already exists from the Build above, so a different password fails when
        // opening it with a SQLiteException.
        var wrong = Build(password: null).Resolve<EncryptedDatabaseConnectionManager>();
        Assert.Throws<SQLiteException>(() => wrong.Initialize("wrong password"));

        var locked = Build(password: null);
        // Without Initialize, repositories of both the config database and the host database
        // refuse to work.
        await Assert.ThrowsAsync<DatabaseNotInitializedException>(() => locked.Resolve<ISecretRepository>().GetByKeyAsync("k"));
        await Assert.ThrowsAsync<DatabaseNotInitializedException>(() => locked.Resolve<IWorkloadInstanceRepository>().GetAllAsync());
    }

    [Fact]
    public async Task OperationLogs_StayPlainSqliteBesideTheEncryptedDatabases()
    {
        // The logger is resolved before the databases are unlocked, so the operation log does not
        // depend on the password.
        var container = Build(password: null);
        var logger = container.Resolve<IOperationLogger>();
        container.Resolve<EncryptedDatabaseConnectionManager>().Initialize(Password);
        await container.Resolve<ISecretRepository>().SaveSecretAsync("k", "v");
        await logger.LogOperationAsync("SecretSaved", "after the encrypted write");

        // The count includes one entry beyond the one logged just above, so earlier steps in this
        // container also write to the operation log.
        Assert.Equal(2, await logger.GetLogCountAsync());
        // The operation log is one file matching operations.*.db under Logging:DatabasePath, and
        // it has the plain SQLite header.
        Assert.True(IsPlainSqlite(Directory.GetFiles(Path.Combine(_dir, "logs"), "operations.*.db").Single()));
        Assert.False(IsPlainSqlite(Path.Combine(_dir, "config.db")));
    }

    /// <summary>
    /// Plain SQLite files begin with the 15 ASCII bytes "SQLite format 3"; an encrypted file does
    /// not. A file shorter than 15 bytes makes AsSpan throw rather than return false.
    /// </summary>
    private static bool IsPlainSqlite(string path) =>
        File.ReadAllBytes(path).AsSpan(0, 15).SequenceEqual(Encoding.ASCII.GetBytes("SQLite format 3"));
}
