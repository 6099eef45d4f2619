using VELTETRA.Logging.Operations;
using VELTETRA.Logging.Providers;
using VELTETRA.Logging.Services;
using VELTETRA.Meta.Operations;

using Autofac;

namespace VELTETRA.Logging.DI {
    /// <summary>
    /// All four registrations are singletons, so every consumer in the container shares one logger,
    /// one persistence level and one rotation config store.
    /// </summary>
    public class LoggingModule : Module {
        protected override void Load(ContainerBuilder builder) {
            // Single SQLite logging implementation
            builder
                .Register(c => new OperationLogger(
                    c.Resolve<Microsoft.Extensions.Configuration.IConfiguration>(),
                    "VELTETRA.Core"))
                .As<IOperationLogger>()
                .SingleInstance();

            // Log persistence level - allows changing what logs get written to database
            builder.Register(_ => new LogPersistenceLevel(Microsoft.Extensions.Logging.LogLevel.Debug))
                .As<ILogPersistenceLevel>()
                .SingleInstance();

            // Operation lifecycle logger (logger instance persisted but AsyncLocal context is static)
            builder.Register(c => {
                    // Resolved from the same container, so this logger writes through the single
                    // OperationLogger and follows changes made to the shared persistence level.
                    var operationLogger = c.Resolve<IOperationLogger>();
                    var logPersistenceLevel = c.Resolve<ILogPersistenceLevel>();
                    return new OperationLifecycleLogger(operationLogger, logPersistenceLevel);
                })
                .As<IOperationLifecycleLogger>()
                .SingleInstance();

            // Log rotation config store
            builder.Register(c => new LogRotationConfigStore(c.Resolve<Microsoft.Extensions.Configuration.IConfiguration>()))
                .As<ILogRotationConfigStore>()
                .SingleInstance();
        }
    }
}
