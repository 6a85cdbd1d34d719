/*
 * Helpers shared by the test classes: building a service host in fresh temp folders, dispatching
 * one privileged action, starting the cloud server, finding a closed loopback port, and polling
 * for a condition. BuildAsync creates the service database before returning, so tests can dispatch
 * on a host that was never started. Callers own every host and cloud these helpers return.
 */
using System.Net;
using System.Net.Sockets;
using DeskPilot.CloudStandIn;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Service;
using DeskPilot.Service.Dispatch;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DeskPilot.Tests;

/// <summary>
/// The service composed as Program composes it, in temp folders, and the cloud stand-in started
/// in-process on a free loopback port.
/// </summary>
internal static class ServiceTestHost
{
    public static async Task<IHost> BuildAsync(string? serverUrl = null, string? databasePath = null, string? securityDirectory = null)
    {
        var folder = TestPaths.NewTempDirectory();
        var host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Service:DefaultPowerDelaySeconds"] = "5",
                ["Service:ServerUrl"] = serverUrl ?? "http://127.0.0.1:5080",
            }))
            .ConfigureServices(s => s.AddDeskPilotService(
                databasePath ?? Path.Combine(folder, "service.db"),
                securityDirectory ?? Path.Combine(folder, "Security")))
            .Build();
        // Created here rather than at startup so unstarted hosts can dispatch and read the
        // database.
        await host.Services.EnsureServiceDatabaseAsync();
        return host;
    }

    /// <summary>
    /// Each call resolves the dispatcher from a fresh scope disposed when the call ends; with no
    /// expiry given, the request expires a minute from now.
    /// </summary>
    public static async Task<CommandCompletedPayload> DispatchAsync(
        this IHost host, PrivilegedAction action, Guid executionId, DateTimeOffset? expiresAt = null, Guid? commandId = null)
    {
        await using var scope = host.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<PrivilegedActionDispatcher>()
            .DispatchAsync(action, executionId, commandId, expiresAt ?? DateTimeOffset.UtcNow.AddMinutes(1), CancellationToken.None);
    }

    public static async Task<(WebApplication Cloud, HttpClient Panel)> StartCloudAsync()
    {
        // Port 0 lets the system choose a free port, and Urls then shows the address actually
        // bound once StartAsync has run.
        var cloud = CloudServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await cloud.StartAsync();
        return (cloud, new HttpClient { BaseAddress = new Uri(cloud.Urls.First()) });
    }

    /// <summary>
    /// A loopback address where nothing listens.
    /// </summary>
    public static string UnusedLoopbackUrl()
    {
        // Binding port 0 finds a free port, which is released when the listener is disposed on
        // return.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 100 ms and fails the test once about 20 seconds have passed, which is 200
        // checks.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 20_000, "timed out waiting for the condition");
            await Task.Delay(100);
        }
    }
}
