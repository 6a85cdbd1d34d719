/*
 * Drives privileged actions through the service's dispatcher on real hosts, each with its own
 * database file. Power commands are read back from the power log set up by TestPaths.UsePowerLog,
 * so tests see exactly which shutdown.exe lines were issued. The Power collection keeps these
 * tests from running in parallel with WindowsPowerTests, which share that log. The hosts use a
 * 5-second default power delay from ServiceTestHost, which the countdown timings below depend on.
 */
using System.Diagnostics;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Service.Data;
using DeskPilot.Service.Power;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DeskPilot.Tests;

[Collection("Power")]
public class ServiceDispatchTests
{
    [Fact]
    public async Task Service_StartsWithItsRegistrationsCreatesItsDatabaseAndStops()
    {
        var folder = TestPaths.NewTempDirectory();
        var database = Path.Combine(folder, "service.db");
        using var host = await ServiceTestHost.BuildAsync(databasePath: database);

        await host.StartAsync();
        await host.StopAsync();

        // Only building and starting the host are expected to create the database file.
        Assert.True(File.Exists(database));
    }

    [Fact]
    public async Task Restart_CountsDownRunsShutdownOnceAndStoresTheResultForRetries()
    {
        var log = TestPaths.UsePowerLog();
        var database = Path.Combine(TestPaths.NewTempDirectory(), "service.db");
        var executionId = Guid.NewGuid();
        // One expiry shared by all dispatches so the retries send the same request.
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(1);

        using (var host = await ServiceTestHost.BuildAsync(databasePath: database))
        {
            var clock = Stopwatch.StartNew();
            // Runs through the whole 5-second countdown before returning.
            var result = await host.DispatchAsync(PrivilegedAction.RestartComputer, executionId, expiresAt);

            Assert.True(result.Success);
            // 4.5 seconds rather than 5 allows for timer slack, and /t 0 in the log shows the
            // service counts down itself before calling shutdown.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(4.5), $"no countdown: {clock.Elapsed}");
            Assert.Equal(["shutdown.exe /r /t 0"], TestPaths.ReadPowerLog(log));
            await using var scope = host.Services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<ServiceDbContext>();
            Assert.True((await db.ProcessedExecutions.SingleAsync()).Success);
            Assert.Equal("PowerActionSucceeded", (await db.AuditEvents.SingleAsync()).EventType);
            // Identical DurationMs shows the retry got the stored result rather than running
            // again.
            Assert.Equal(result.DurationMs, (await host.DispatchAsync(PrivilegedAction.RestartComputer, executionId, expiresAt)).DurationMs);
        }

        // A new host on the same database file must still return the stored result.
        using (var restarted = await ServiceTestHost.BuildAsync(databasePath: database))
        {
            var stored = await restarted.DispatchAsync(PrivilegedAction.RestartComputer, executionId, expiresAt);
            Assert.True(stored.Success);
        }

        // Three dispatches with one execution id produced one shutdown.
        Assert.Single(TestPaths.ReadPowerLog(log));
    }

    [Fact]
    public async Task PowerStatusIsPendingDuringACountdownAndCancelEndsItAsCancelled()
    {
        var log = TestPaths.UsePowerLog();
        using var host = await ServiceTestHost.BuildAsync();
        Assert.Equal("Idle", (await host.DispatchAsync(PrivilegedAction.GetPowerStatus, Guid.NewGuid())).ErrorMessage);

        // Not awaited, so the countdown runs while status and cancel are sent.
        var restart = host.DispatchAsync(PrivilegedAction.RestartComputer, Guid.NewGuid());
        await ServiceTestHost.WaitUntilAsync(() => host.Services.GetRequiredService<PowerActionCoordinator>().HasPending);
        var status = await host.DispatchAsync(PrivilegedAction.GetPowerStatus, Guid.NewGuid());
        var cancel = await host.DispatchAsync(PrivilegedAction.CancelPendingShutdown, Guid.NewGuid());
        var result = await restart;

        Assert.Equal("PendingPowerAction", status.ErrorMessage);
        Assert.True(cancel.Success);
        Assert.False(result.Success);
        Assert.Equal(nameof(ErrorCode.Cancelled), result.ErrorCode);
        // Only the abort was issued; the restart never ran.
        Assert.Equal(["shutdown.exe /a"], TestPaths.ReadPowerLog(log));
        Assert.Equal("Idle", (await host.DispatchAsync(PrivilegedAction.GetPowerStatus, Guid.NewGuid())).ErrorMessage);

        // An older, shorter countdown that ends while a newer one runs leaves the newer one cancellable.
        var coordinator = host.Services.GetRequiredService<PowerActionCoordinator>();
        // A 1-second countdown started on the coordinator directly, followed by a newer 5-second
        // one through the dispatcher; the older one ends and runs first, and the cancel must still
        // reach the newer one.
        var older = coordinator.ExecuteAsync(new PowerActionRequestPayload
        {
            ExecutionId = Guid.NewGuid(), Action = PrivilegedAction.RestartComputer, DelaySeconds = 1, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(1),
        }, CancellationToken.None);
        await ServiceTestHost.WaitUntilAsync(() => coordinator.HasPending);
        var newer = host.DispatchAsync(PrivilegedAction.ShutdownComputer, Guid.NewGuid());
        Assert.True((await older).Success);
        await host.DispatchAsync(PrivilegedAction.CancelPendingShutdown, Guid.NewGuid());
        Assert.Equal(nameof(ErrorCode.Cancelled), (await newer).ErrorCode);
        // The first abort is from the earlier cancel, the restart is from the older countdown, and
        // the last abort ends the newer one.
        Assert.Equal(["shutdown.exe /a", "shutdown.exe /r /t 0", "shutdown.exe /a"], TestPaths.ReadPowerLog(log));
    }

    [Fact]
    public async Task Dispatcher_RefusesActionsOutsideTheAllowlistAndExpiredRequests()
    {
        var log = TestPaths.UsePowerLog();
        using var host = await ServiceTestHost.BuildAsync();

        // HibernateComputer is outside the dispatcher's allowlist; the expired request's expiry
        // lies one second in the past.
        var denied = await Assert.ThrowsAsync<DeskPilotException>(() => host.DispatchAsync(PrivilegedAction.HibernateComputer, Guid.NewGuid()));
        var expired = await Assert.ThrowsAsync<DeskPilotException>(() =>
            host.DispatchAsync(PrivilegedAction.RestartComputer, Guid.NewGuid(), DateTimeOffset.UtcNow.AddSeconds(-1)));

        Assert.Equal(ErrorCode.PrivilegedActionDenied, denied.Code);
        Assert.Equal(ErrorCode.CommandExpired, expired.Code);
        // Neither refusal ran any power command.
        Assert.Empty(TestPaths.ReadPowerLog(log));
    }

    [Fact]
    public async Task ForwardingACommandWithNoAgentConnectedGivesAgentUnavailable()
    {
        using var host = await ServiceTestHost.BuildAsync();

        // No agent is connected, so forwarding fails at once with AgentUnavailable.
        var ex = await Assert.ThrowsAsync<DeskPilotException>(() =>
            host.DispatchAsync(PrivilegedAction.ForwardCommandToAgent, Guid.NewGuid(), commandId: Guid.NewGuid()));

        Assert.Equal(ErrorCode.AgentUnavailable, ex.Code);
    }
}
