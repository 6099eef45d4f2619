using Autofac;
using Microsoft.Extensions.DependencyInjection;

namespace VELTETRA.DomainManager.Client.DI;

/// <summary>
/// Autofac module for registering Domain Manager client services.
/// </summary>
public class DomainManagerClientModule : Module
{
    private readonly string _baseUrl;

    public DomainManagerClientModule(string baseUrl = "https://veltetra.me/")
    {
        _baseUrl = baseUrl;
    }

    protected override void Load(ContainerBuilder builder)
    {
        builder.Register(ctx =>
        {
            var services = new ServiceCollection();
            services.AddHttpClient<IDomainManagerApiClient, DomainManagerApiClient>(client =>
            {
                client.BaseAddress = new Uri(_baseUrl);
                client.Timeout = TimeSpan.FromSeconds(15);
            });

            return services.BuildServiceProvider().GetRequiredService<IDomainManagerApiClient>();
        }).As<IDomainManagerApiClient>().SingleInstance();

        builder.RegisterType<DomainManagerStateService>()
            .As<IDomainManagerStateService>()
            .SingleInstance();
    }
}
