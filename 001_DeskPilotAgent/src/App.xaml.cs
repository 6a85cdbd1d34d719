using System.Windows;
using DeskPilot.Agent.ViewModels;
using DeskPilot.Infrastructure.Logging;
using DeskPilot.Infrastructure.Paths;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace DeskPilot.Agent;

/// <summary>
/// The agent's start: folders, logging, the host with its services, then the window.
/// </summary>
public partial class App : Application
{
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DeskPilotPaths.EnsureAgentDirectories();
        DeskPilotLogging.ConfigureBootstrapLogger("DeskPilot.Agent");

        _host = Host.CreateDefaultBuilder(e.Args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseDeskPilotSerilog(DeskPilotPaths.AgentLogsDirectory, "DeskPilot.Agent")
            .ConfigureServices(s => s.AddDeskPilotAgent(DeskPilotPaths.AgentDatabasePath).AddSingleton<MainWindow>())
            .Build();
        await _host.Services.EnsureAgentDatabaseAsync();
        await _host.StartAsync();

        var viewModel = _host.Services.GetRequiredService<MainViewModel>();
        var window = _host.Services.GetRequiredService<MainWindow>();
        window.DataContext = viewModel;
        MainWindow = window;
        window.Show();
        await viewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stopped off the UI thread, so nothing waits on the dispatcher that this call holds.
        if (_host is { } host)
        {
            Task.Run(async () => await host.StopAsync(TimeSpan.FromSeconds(5))).Wait();
            host.Dispose();
        }

        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
