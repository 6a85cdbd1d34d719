/*
 * Turns a privileged action request into a CommandCompletedPayload. DispatchAsync rejects actions
 * outside a fixed set, then rejects expired requests, and then routes the rest. Session listing
 * and power status are answered in process. A forward that carries a command id goes over the
 * named pipe to a connected agent and is awaited until expiry. Anything else becomes a power
 * request built from the service options. Query answers travel in ExitCode and ErrorMessage rather
 * than in dedicated fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using DeskPilot.Core.Execution;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Infrastructure.Options;
using DeskPilot.Service.Pipes;
using DeskPilot.Service.Power;
using DeskPilot.Windows.Sessions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DeskPilot.Service.Dispatch;

/// <summary>Enforces allowlist and dispatches privileged operations.</summary>
public sealed class PrivilegedActionDispatcher
{
    /// <summary>
    /// The set is fixed in code, so configuration cannot widen it, and any PrivilegedAction value
    /// not listed here is denied.
    /// </summary>
    private static readonly HashSet<PrivilegedAction> AllowList =
    [
        PrivilegedAction.ShutdownComputer,
        PrivilegedAction.RestartComputer,
        PrivilegedAction.LockWorkstation,
        PrivilegedAction.Logoff,
        PrivilegedAction.CancelPendingShutdown,
        PrivilegedAction.GetPowerStatus,
        PrivilegedAction.GetInteractiveSessions,
        PrivilegedAction.OpenUrl,
        PrivilegedAction.ForwardCommandToAgent,
    ];

    private readonly PowerActionCoordinator _power;
    private readonly NamedPipeServerHost _pipeHost;
    private readonly IOptions<ServiceOptions> _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PrivilegedActionDispatcher> _logger;

    public PrivilegedActionDispatcher(
        PowerActionCoordinator power,
        NamedPipeServerHost pipeHost,
        IOptions<ServiceOptions> options,
        TimeProvider timeProvider,
        ILogger<PrivilegedActionDispatcher> logger)
    {
        _power = power;
        _pipeHost = pipeHost;
        _options = options;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// This is static so callers can check an action without a dispatcher, and it is the same test
    /// DispatchAsync applies first.
    /// </summary>
    public static bool IsAllowed(PrivilegedAction action) => AllowList.Contains(action);

    public async Task<CommandCompletedPayload> DispatchAsync(
        PrivilegedAction action,
        Guid executionId,
        Guid? commandId,
        DateTimeOffset expiresAt,
        CancellationToken cancellationToken)
    {
        if (!IsAllowed(action))
            throw new DeskPilotException(ErrorCode.PrivilegedActionDenied, $"Action {action} is not in the compiled allowlist.");

        // Expiry is checked after the allowlist, so a disallowed action reports PrivilegedActionDenied
        // even when it has also expired.
        ExecutionExpiration.ThrowIfExpired(expiresAt, _timeProvider);

        // ForwardCommandToAgent goes to the agent only when a commandId is supplied. Any other
        // allowed action with no arm of its own, including a forward with no commandId, falls through to the power
        // coordinator.
        return action switch
        {
            PrivilegedAction.ForwardCommandToAgent when commandId.HasValue =>
                await ForwardToAgentAsync(executionId, commandId.Value, expiresAt, cancellationToken).ConfigureAwait(false),
            PrivilegedAction.GetInteractiveSessions => GetSessions(executionId),
            PrivilegedAction.GetPowerStatus => GetPowerStatus(executionId),
            _ => await _power.ExecuteAsync(new PowerActionRequestPayload
            {
                ExecutionId = executionId,
                Action = action,
                RequestedAt = _timeProvider.GetUtcNow(),
                ExpiresAt = expiresAt,
                DelaySeconds = _options.Value.DefaultPowerDelaySeconds,
                ShowLocalWarning = _options.Value.ShowLocalPowerWarning,
                AllowCancel = _options.Value.AllowCancelPowerActions,
            }, cancellationToken).ConfigureAwait(false),
        };
    }

    private async Task<CommandCompletedPayload> ForwardToAgentAsync(
        Guid executionId,
        Guid commandId,
        DateTimeOffset expiresAt,
        CancellationToken cancellationToken)
    {
        var agents = _pipeHost.ConnectedAgents;
        if (agents.Count == 0)
            throw new DeskPilotException(ErrorCode.AgentUnavailable, "No interactive agent is connected.");

        // Prefers the agent whose session id matches the one SessionEnumerator reports as current;
        // otherwise the first connected agent is used.
        var target = agents.FirstOrDefault(a => a.SessionId == SessionEnumerator.GetCurrentSessionId()) ?? agents.First();
        var envelope = MessageEnvelope.Create(MessageType.CommandExecute, new CommandExecutePayload
        {
            ExecutionId = executionId,
            CommandId = commandId,
            RequestedAt = _timeProvider.GetUtcNow(),
            ExpiresAt = expiresAt,
            Source = "service",
        }, _timeProvider);

        // The entry is registered before sending, so a reply that arrives right after the send
        // already has a pending entry for this execution id to complete.
        var pending = _pipeHost.RegisterPendingCommand(executionId);
        await target.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Forwarded command {CommandId} execution {ExecutionId} to session {SessionId}",
            commandId, executionId, target.SessionId);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The wait lasts the time left until expiry, clamped at zero. For example, an expiry 30 s
        // away gives a 30 s timeout. An expiry that has passed since the earlier check cancels at
        // once.
        var timeout = expiresAt - _timeProvider.GetUtcNow();
        if (timeout < TimeSpan.Zero)
            timeout = TimeSpan.Zero;
        timeoutCts.CancelAfter(timeout);
        try
        {
            return await pending.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The caller's token is linked into timeoutCts, so a cancellation by the caller also
            // lands here and is reported as TimedOut.
            throw new DeskPilotException(ErrorCode.TimedOut, "Timed out waiting for agent command result.");
        }
    }

    /// <summary>
    /// ExitCode holds the session count and ErrorMessage holds a JSON array of SessionId, UserName
    /// and IsActive, so two sessions give ExitCode 2.
    /// </summary>
    private CommandCompletedPayload GetSessions(Guid executionId)
    {
        var sessions = SessionEnumerator.GetInteractiveSessions();
        return new CommandCompletedPayload
        {
            ExecutionId = executionId,
            Success = true,
            ExitCode = sessions.Count,
            DurationMs = 0,
            ErrorMessage = System.Text.Json.JsonSerializer.Serialize(
                sessions.Select(s => new { s.SessionId, s.UserName, s.IsActive })),
        };
    }

    /// <summary>
    /// Returns ExitCode 1 with "PendingPowerAction" when the coordinator has a pending action,
    /// otherwise ExitCode 0 with "Idle".
    /// </summary>
    private CommandCompletedPayload GetPowerStatus(Guid executionId)
    {
        return new CommandCompletedPayload
        {
            ExecutionId = executionId,
            Success = true,
            ExitCode = _power.HasPending ? 1 : 0,
            DurationMs = 0,
            ErrorMessage = _power.HasPending ? "PendingPowerAction" : "Idle",
        };
    }
}
