using System.Reflection;
using Autofac;
using DotNetEnv;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VELTETRA.Logging.DI;
using VELTETRA.Meta;
using VELTETRA.Meta.Operations;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

namespace VELTETRA.Utils.Console;

public class ConsolePreparator
{
    /// <summary>
    /// Modules are registered in this order: the utils assembly, the root assembly, then each extra
    /// assembly.
    /// </summary>
    public static ConsolePreparationResults Prepare(
        string appName,
        Assembly rootAssembly,
        Assembly[] otherAssembliesWithModules)
    {
        var builder = new ContainerBuilder();

        var utilsAssembly = Assembly.GetExecutingAssembly();
        builder.RegisterAssemblyModules(utilsAssembly);
        builder.RegisterAssemblyModules(rootAssembly);
        foreach (var assembly in otherAssembliesWithModules)
        {
            builder.RegisterAssemblyModules(assembly);
        }

        builder.RegisterModule<LoggingModule>();
        
        // Configuration comes only from environment variables. It is built once and shared.
        builder.Register<IConfigurationRoot>(ctx =>
            {
                var configBuilder = new ConfigurationBuilder()
                    .AddEnvironmentVariables();
                return configBuilder.Build();
            })
            .As<IConfiguration>()
            .SingleInstance();


        // This runs after every module is registered. Autofac uses the last registration as the
        // default, so IChatSimulator, ILoggerFactory and ILogger<> from here replace those that
        // modules (including LoggingModule) register.
        ConfigureContainer(builder);

        var container = builder.Build();

        // Wire target-agnostic operation lifecycle logger if API is available
        if (container.IsRegistered<IOperationLifecycleLogger>())
        {
            VELTETRA.Logging.Operations.OperationContext.SetOperationLifecycleLogger(
                container.Resolve<IOperationLifecycleLogger>());
        }

        var chatSimulator = container.Resolve<IChatSimulator>();
        
        var cancellationTokenSource = new CancellationTokenSource();

        // The waiter is tied to the same token source that is handed back in the results.
        var indefiniteWaiter = AppModifiers.RunsIndefinitely.Apply(cancellationTokenSource);
        
        Generic.SetupConsoleStyles();
        
        var constants = new Constants();
        
        // The property name is built from appName, for example "Core" becomes "ASCIICoreText". The
        // name must match a property on Constants exactly.
        var appAscii = constants[$"ASCII{appName}Text"];
        
        chatSimulator.ArtOutTheApp(appAscii);

        return new ConsolePreparationResults(
            chatSimulator, 
            indefiniteWaiter,
            container, 
            cancellationTokenSource);
    }
    
    /// <summary>
    /// ChatSimulator and ProgressScope are singletons, so the console logger provider writes
    /// through the same instances the rest of the app resolves.
    /// </summary>
    private static void ConfigureContainer(ContainerBuilder containerBuilder)
    {
        containerBuilder.RegisterType<ChatSimulator>().As<IChatSimulator>().SingleInstance();
        containerBuilder.RegisterType<ProgressScope>().As<IProgressScope>().SingleInstance();

        // Register a LoggerFactory that includes AliasedLoggerProvider and SqliteLoggerProvider
        // This takes priority over the default factory from LoggingModule
        containerBuilder.Register(ctx =>
        {
            var chat = ctx.Resolve<IChatSimulator>();
            var progressScope = ctx.Resolve<IProgressScope>();
            var factory = new LoggerFactory();
            
            // Add the console provider that writes through ChatSimulator
            factory.AddProvider(new AliasedLoggerProvider(chat, progressScope));
            
            // Also add the SQLite provider if available, for persistent logging
            try
            {
                // The SQLite provider is added only when an IOperationLogger is registered. Any
                // exception while resolving it or ILogPersistenceLevel is reported through chat,
                // and the factory is still returned with the console provider.
                if (ctx.IsRegistered<VELTETRA.Logging.Services.IOperationLogger>())
                {
                    var opLogger = ctx.Resolve<VELTETRA.Logging.Services.IOperationLogger>();
                    var sqliteProvider = new VELTETRA.Logging.Providers.SqliteLoggerProvider(opLogger, ctx.Resolve<VELTETRA.Logging.Services.ILogPersistenceLevel>());
                    factory.AddProvider(sqliteProvider);
                }
            }
            catch (Exception ex)
            {
                // SQLite logging is optional
                chat.SystemSays($"SQLite logging not initialized: {ex.Message}");
            }
            
            return factory;
        }).As<ILoggerFactory>().SingleInstance();

        // Register a typed generic Logger<T> that resolves from our custom ILoggerFactory
        // This takes priority over the default Logger<T> from LoggingModule
        containerBuilder.RegisterGeneric(typeof(Logger<>))
            .As(typeof(ILogger<>))
            .SingleInstance();

        // Also provide a non-generic ILogger for consumers that inject ILogger directly
        // Resolves from our custom ILoggerFactory which includes AliasedLoggerProvider
        containerBuilder.Register(ctx => ctx.Resolve<ILoggerFactory>().CreateLogger("VELTETRA.Application"))
            .As<ILogger>();
    }
}
