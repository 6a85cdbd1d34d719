/*
 * Creates the service directories and a bootstrap logger first, then builds a Windows-service host
 * with Serilog and the service registrations. It prepares the database and runs until stopped. Any
 * failure is logged as fatal and rethrown, and logs are always flushed.
 */
using DeskPilot.Contracts.Protocol;
using DeskPilot.Infrastructure.Logging;
using DeskPilot.Infrastructure.Paths;
using DeskPilot.Service;
using Serilog;

DeskPilotPaths.EnsureServiceDirectories();
DeskPilotLogging.ConfigureBootstrapLogger("DeskPilot.Service");

try
{
    using var host = Host.CreateDefaultBuilder(args)
        .UseContentRoot(AppContext.BaseDirectory)
        .UseWindowsService(o => o.ServiceName = ProtocolConstants.ServiceName)
        .UseDeskPilotSerilog(DeskPilotPaths.ServiceLogsDirectory, "DeskPilot.Service")
        .ConfigureServices(s => s.AddDeskPilotService(DeskPilotPaths.ServiceDatabasePath, DeskPilotPaths.SecurityDirectory))
        .Build();
    await host.Services.EnsureServiceDatabaseAsync();
    await host.RunAsync();
}
catch (Exception ex)
{
    Log.Fatal(ex, "DeskPilot Service stopped unexpectedly");
    throw;
}
finally
{
    await Log.CloseAndFlushAsync();
}
