/*
 * Registers the service's parts in one container: options, a SQLite context at databasePath, the
 * pipe host, the workers, the power and network helpers, and an HttpClient aimed at the configured
 * server. Both the pipe host and the cloud worker are singletons that are also started as hosted
 * services. EnsureServiceDatabaseAsync runs on the built provider.
 */
using DeskPilot.Infrastructure.DependencyInjection;
using DeskPilot.Infrastructure.Options;
using DeskPilot.Service.Cloud;
using DeskPilot.Service.Data;
using DeskPilot.Service.Dispatch;
using DeskPilot.Service.Network;
using DeskPilot.Service.Pipes;
using DeskPilot.Service.Power;
using DeskPilot.Service.Workers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DeskPilot.Service;

/// <summary>
/// The service's registrations, in one place for Program and the tests.
/// </summary>
public static class ServiceComposition
{
    public static IServiceCollection AddDeskPilotService(this IServiceCollection services, string databasePath, string securityDirectory)
    {
        services.AddDeskPilotServiceOptions();
        services.AddSingleton(TimeProvider.System);
        services.AddDbContext<ServiceDbContext>(o => o.UseSqlite($"Data Source={databasePath}"));
        services.AddSingleton<NamedPipeServerHost>();
        // Resolving the singleton here makes the host start and stop the same instance that other
        // services get.
        services.AddHostedService(sp => sp.GetRequiredService<NamedPipeServerHost>());
        services.AddHostedService<ServiceBootstrapWorker>();
        services.AddSingleton<PowerActionCoordinator>();
        // Scoped: the pipe host and the cloud link resolve it from a fresh scope per request.
        services.AddScoped<PrivilegedActionDispatcher>();
        services.AddSingleton(new DeviceCredentialStore(securityDirectory));
        services.AddSingleton<PairingWorker>();
        services.AddSingleton<CloudConnectionWorker>();
        services.AddHostedService(sp => sp.GetRequiredService<CloudConnectionWorker>());
        services.AddSingleton<NetworkInfoDetector>();
        services.AddSingleton<WakeOnLanSender>();
        // ServerUrl is read on first resolve; the Uri constructor throws there if it is not an
        // absolute URL.
        services.AddSingleton(sp => new HttpClient
        {
            BaseAddress = new Uri(sp.GetRequiredService<IOptions<ServiceOptions>>().Value.ServerUrl),
        });
        return services;
    }

    /// <summary>
    /// Creates the service's database where it does not exist yet.
    /// </summary>
    public static async Task EnsureServiceDatabaseAsync(this IServiceProvider services)
    {
        // A scope is needed because AddDbContext registers the context as scoped; disposing the
        // scope disposes the context.
        await using var scope = services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<ServiceDbContext>().Database.EnsureCreatedAsync().ConfigureAwait(false);
    }
}
