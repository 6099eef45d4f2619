/*
 * Registers the Domain Manager client in Autofac as three shared singletons: the API client built
 * through the Microsoft typed HttpClient factory, the state holder, and the polling monitor, which
 * receives the instance identity function.
 */
using Autofac;
using Microsoft.Extensions.DependencyInjection;

namespace VELTETRA.DomainManager.Client.DI;

/// <summary>
/// Autofac module for registering Domain Manager client services.
/// </summary>
public class DomainManagerClientModule : Module
{
    private readonly string _baseUrl;
    private readonly Func<string> _instanceIdentityProvider;

    /// <param name="baseUrl">Base address of the Domain Manager service.</param>
    /// <param name="instanceIdentityProvider">Returns the instance identity string (TYPE;Version;UniqueId) for the state monitor.</param>
    public DomainManagerClientModule(string baseUrl = "https://veltetra.me/", Func<string>? instanceIdentityProvider = null)
    {
        _baseUrl = baseUrl;
        // With no provider, the monitor reads an empty identity, which ExtractUniqueId turns into
        // no unique id, so each poll only stamps LastUpdated.
        _instanceIdentityProvider = instanceIdentityProvider ?? (() => string.Empty);
    }

    protected override void Load(ContainerBuilder builder)
    {
        // Because of SingleInstance, this factory runs once and keeps one private provider and one
        // typed client alive with the container.
        builder.Register(ctx =>
        {
            var services = new ServiceCollection();
            services.AddHttpClient<IDomainManagerApiClient, DomainManagerApiClient>(client =>
            {
                // A malformed base URL throws here, on first resolve, not when the module loads.
                client.BaseAddress = new Uri(_baseUrl);
                client.Timeout = TimeSpan.FromSeconds(15);
            });

            return services.BuildServiceProvider().GetRequiredService<IDomainManagerApiClient>();
        }).As<IDomainManagerApiClient>().SingleInstance();

        builder.RegisterType<DomainManagerStateService>()
            .As<IDomainManagerStateService>()
            .SingleInstance();

        // TypedParameter fills the Func<string> argument; the other constructor arguments are
        // resolved from the container.
        builder.RegisterType<DomainManagerStateMonitor>()
            .WithParameter(TypedParameter.From(_instanceIdentityProvider))
            .SingleInstance();
    }
}
