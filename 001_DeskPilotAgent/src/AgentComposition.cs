using DeskPilot.Agent.Data;
using DeskPilot.Agent.Execution;
using DeskPilot.Agent.Pipes;
using DeskPilot.Agent.ViewModels;
using DeskPilot.Infrastructure.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DeskPilot.Agent;

/// <summary>
/// The agent's registrations but its window, in one place for App and the tests.
/// </summary>
public static class AgentComposition
{
    public static IServiceCollection AddDeskPilotAgent(this IServiceCollection services, string databasePath)
    {
        services.AddDeskPilotAgentOptions();
        services.AddSingleton(TimeProvider.System);
        services.AddDbContext<AgentDbContext>(o => o.UseSqlite($"Data Source={databasePath}"));
        services.AddSingleton<LocalCommandExecutor>();
        services.AddSingleton<CommandExecutionService>();
        // One client, its connection running for the app's life as a hosted service.
        services.AddSingleton<ServicePipeClient>();
        services.AddHostedService(sp => sp.GetRequiredService<ServicePipeClient>());
        services.AddSingleton<MainViewModel>();
        return services;
    }

    /// <summary>
    /// Creates the agent's database where it does not exist yet.
    /// </summary>
    public static async Task EnsureAgentDatabaseAsync(this IServiceProvider services)
    {
        await using var scope = services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<AgentDbContext>().Database.EnsureCreatedAsync().ConfigureAwait(false);
    }
}
