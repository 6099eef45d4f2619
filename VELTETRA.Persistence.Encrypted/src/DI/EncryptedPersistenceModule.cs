/*
 * Registers the encrypted SQLite connection managers and the repositories with Autofac. A single
 * factory instance builds two connection managers: the config-database manager is registered
 * unnamed as the default, and the local host database manager is registered under the name
 * "local-host". Every repository lives per lifetime scope. The workload instance repository is
 * built by hand so that it can receive both managers.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using VELTETRA.Persistence.Encrypted.Host.Repositories;
using VELTETRA.Persistence.Encrypted.Repositories;

namespace VELTETRA.Persistence.Encrypted.DI;

/// <summary>
/// VELTETRA.Persistence 的 Autofac DI Module
/// 注册所有加密 SQLite 的数据库与 Repository，确保加密相关服务完整装配
/// </summary>
/// <remarks>
/// <para>注册的服务：</para>
/// <list type="bullet">
/// <item>EncryptedDatabaseConnectionManagerFactory（工厂类，单例）</item>
/// <item>EncryptedDatabaseConnectionManager（加密数据库连接管理器，单例）</item>
/// <item>ISKBXConfigRepository（配置仓库，每次使用仓库的作用域）</item>
/// <item>ISecretRepository（密钥仓库，每次使用仓库的作用域）</item>
/// <item>IWorkloadHostRepository（主机仓库，每次使用仓库的作用域）</item>
/// <item>IPairedDeviceRepository（已配对设备仓库，每次使用仓库的作用域）</item>
/// <item>IWorkloadInstanceRepository（本地 host 数据库中的实例仓库，每次使用仓库的作用域）</item>
/// </list>
/// <para>使用方式：</para>
/// <code>
/// var container = new ContainerBuilder();
/// container.RegisterModule(new EncryptedPersistenceModule());
/// var app = container.Build();
/// </code>
/// </remarks>
public class EncryptedPersistenceModule : Autofac.Module {
    protected override void Load(Autofac.ContainerBuilder builder) {
        // Singleton factory shared by both connection manager registrations below.
        builder.RegisterType<EncryptedDatabaseConnectionManagerFactory>()
            .AsSelf()
            .SingleInstance();

        // Unnamed registration: any resolve of EncryptedDatabaseConnectionManager without a name
        // gets this config-database manager, created once on first resolve.
        builder.Register(c => c.Resolve<EncryptedDatabaseConnectionManagerFactory>().CreateForConfigDb())
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<VELTETRAConfigRepository>()
            .As<ISKBXConfigRepository>()
            .InstancePerLifetimeScope();

        builder.RegisterType<SecretRepository>()
            .As<ISecretRepository>()
            .InstancePerLifetimeScope();

        builder.RegisterType<WorkloadHostRepository>()
            .As<IWorkloadHostRepository>()
            .InstancePerLifetimeScope();

        builder.RegisterType<PairedDeviceRepository>()
            .As<IPairedDeviceRepository>()
            .InstancePerLifetimeScope();

        // Named so it does not replace the default from the earlier registration; otherwise
        // Autofac's last unnamed registration would win for plain Resolve calls.
        builder.Register(c => c.Resolve<EncryptedDatabaseConnectionManagerFactory>().CreateForLocalHostDb())
            .Named<EncryptedDatabaseConnectionManager>("local-host")
            .SingleInstance();

        // Built with a lambda because the constructor takes two managers of the same type.
        // Argument order is the local-host manager first, then the default config manager.
        builder.Register(c => new WorkloadInstanceRepository(
                c.ResolveNamed<EncryptedDatabaseConnectionManager>("local-host"),
                c.Resolve<EncryptedDatabaseConnectionManager>(),
                c.Resolve<IWorkloadHostRepository>(),
                c.Resolve<ILogger<WorkloadInstanceRepository>>()))
            .As<IWorkloadInstanceRepository>()
            .InstancePerLifetimeScope();
    }
}
