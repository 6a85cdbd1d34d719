/*
 * Runs power actions requested by agents inside the service process and records each outcome once
 * per execution id. ExecuteAsync rejects expired requests and returns a result already held in
 * memory or in the ProcessedExecutions table. Otherwise it routes the action to a broadcast
 * countdown, to a cancel of pending shutdowns, or to an immediate PowerManager call. One
 * pending-countdown slot (token source plus execution id) is shared under a lock, so Cancel,
 * NotifyAgentMessage and CancelPendingAsync can stop a countdown started by another call. Each new
 * result is saved with an audit row and then cached.
 */
using System.Text.Json;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Core.Execution;
using DeskPilot.Core.Idempotency;
using DeskPilot.Infrastructure.Options;
using DeskPilot.Service.Data;
using DeskPilot.Service.Pipes;
using DeskPilot.Windows.Power;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DeskPilot.Service.Power;

/// <summary>
/// Runs privileged power actions on service (never in agent).
/// </summary>
public sealed class PowerActionCoordinator
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly NamedPipeServerHost _pipeHost;
    private readonly IOptions<ServiceOptions> _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PowerActionCoordinator> _logger;
    /// <summary>
    /// In-memory layer in front of the ProcessedExecutions table. It is filled after each persist
    /// and whenever a stored result is read back from the database.
    /// </summary>
    private readonly IdempotencyCache<CommandCompletedPayload> _idempotency = new();
    /// <summary>
    /// Guards _pendingCts and _pendingExecutionId, which are always written together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Describes at most one countdown. A newer countdown replaces these values, so only the latest
    /// one can be cancelled by id.
    /// </summary>
    private CancellationTokenSource? _pendingCts;
    private Guid? _pendingExecutionId;

    public PowerActionCoordinator(
        IServiceScopeFactory scopeFactory,
        NamedPipeServerHost pipeHost,
        IOptions<ServiceOptions> options,
        TimeProvider timeProvider,
        ILogger<PowerActionCoordinator> logger)
    {
        _scopeFactory = scopeFactory;
        _pipeHost = pipeHost;
        _options = options;
        _timeProvider = timeProvider;
        _logger = logger;
        // Each construction overwrites the static Instance, so it points at the most recently
        // built coordinator.
        Instance = this;
    }

    public static PowerActionCoordinator? Instance { get; private set; }

    /// <summary>
    /// True while a countdown is running, from the moment RunCountdownAsync fills the slot until
    /// its loop ends and it clears the slot.
    /// </summary>
    public bool HasPending
    {
        get
        {
            lock (_gate)
            {
                return _pendingExecutionId is not null;
            }
        }
    }

    /// <summary>Cancels a pending countdown that matches the execution id of an agent's power action request.</summary>
    public void NotifyAgentMessage(MessageEnvelope message)
    {
        // Other message types and empty payloads are ignored. Malformed JSON in the payload makes
        // JsonSerializer throw rather than return null.
        if (message.Type != MessageType.PowerActionRequest || !message.Payload.HasValue)
        {
            return;
        }

        var request = JsonSerializer.Deserialize(message.Payload.Value, DeskPilotJsonContext.Default.PowerActionRequestPayload);
        if (request is null)
        {
            return;
        }

        // An id that is not the pending countdown's changes nothing, because Cancel returns false.
        Cancel(request.ExecutionId);
    }

    /// <summary>
    /// Expiry is checked before either cache, so an expired request fails even if its result was
    /// already recorded. Lookup order is memory, then database, then execution. A stored row whose
    /// JSON deserializes to null falls through and runs the action again.
    /// </summary>
    public async Task<CommandCompletedPayload> ExecuteAsync(
        PowerActionRequestPayload request,
        CancellationToken cancellationToken)
    {
        ExecutionExpiration.ThrowIfExpired(request.ExpiresAt, _timeProvider);

        if (_idempotency.TryGet(request.ExecutionId, out var cached) && cached is not null)
        {
            _logger.LogInformation("Returning cached result for execution {ExecutionId}", request.ExecutionId);
            return cached;
        }

        // This scope and its context stay alive for the whole action, including a countdown.
        // PersistAsync opens its own scope for writing.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ServiceDbContext>();

        var existing = await db.ProcessedExecutions
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.ExecutionId == request.ExecutionId, cancellationToken)
            .ConfigureAwait(false);

        if (existing?.ResultJson is not null)
        {
            var stored = JsonSerializer.Deserialize(existing.ResultJson, DeskPilotJsonContext.Default.CommandCompletedPayload);
            if (stored is not null)
            {
                _idempotency.Set(request.ExecutionId, stored);
                return stored;
            }
        }

        // Shutdown and restart wait through a countdown, CancelPendingShutdown stops one, and
        // lock, suspend and hibernate run at once. Three actions belong to another handler, and
        // any other value is refused with PrivilegedActionDenied; in both refusal cases nothing is
        // persisted.
        return request.Action switch
        {
            PrivilegedAction.ShutdownComputer
            or PrivilegedAction.RestartComputer
                => await RunCountdownAsync(request, cancellationToken).ConfigureAwait(false),
            PrivilegedAction.CancelPendingShutdown
                => await CancelPendingAsync(request, cancellationToken).ConfigureAwait(false),
            PrivilegedAction.LockWorkstation
            or PrivilegedAction.SuspendComputer
            or PrivilegedAction.HibernateComputer
                => await RunImmediateAsync(request, cancellationToken).ConfigureAwait(false),
            PrivilegedAction.RunAllowlistedExecutable
            or PrivilegedAction.OpenAllowlistedPath
            or PrivilegedAction.CreateAgentWindowsAccount
                => throw new DeskPilotException(ErrorCode.PrivilegedActionDenied, $"Action {request.Action} is handled elsewhere."),
            _ => throw new DeskPilotException(ErrorCode.PrivilegedActionDenied, $"Action {request.Action} is not in the allowlist.")
        };
    }

    /// <summary>
    /// Only cancels when the id matches the pending countdown. The loop notices on its next check
    /// or when its one-second delay throws, so the stop is not immediate.
    /// </summary>
    public bool Cancel(Guid executionId)
    {
        lock (_gate)
        {
            if (_pendingExecutionId != executionId || _pendingCts is null)
            {
                return false;
            }

            _pendingCts.Cancel();
            _logger.LogInformation("Power action {ExecutionId} cancel requested", executionId);
            return true;
        }
    }

    private async Task<CommandCompletedPayload> RunCountdownAsync(
        PowerActionRequestPayload request,
        CancellationToken cancellationToken)
    {
        var opts = _options.Value;
        // The request can shorten the delay but not extend it past the configured default: asking
        // for 120 with a default of 60 gives 60. A value of 0 or less skips the loop, so the
        // action runs after the accepted broadcast with no progress messages.
        var delaySeconds = Math.Min(request.DelaySeconds, opts.DefaultPowerDelaySeconds);
        // Approval is checked before the slot is taken, so a refused request never becomes
        // pending.
        if (opts.RequirePowerActionApproval && !request.Approved)
        {
            throw new DeskPilotException(ErrorCode.PrivilegedActionDenied, "UI approval required for power action.");
        }

        var started = _timeProvider.GetUtcNow();
        // Linked to the caller's token, so a caller cancellation also ends the countdown and is
        // reported the same way as a user cancel.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate)
        {
            _pendingCts = cts;
            _pendingExecutionId = request.ExecutionId;
        }

        // Announces the effective delay, not the requested one, before the first tick.
        _pipeHost.Broadcast(new MessageEnvelope
        {
            Type = MessageType.PowerActionAccepted,
            Payload = JsonSerializer.SerializeToElement(
                new PowerCountdownStartedPayload
                {
                    ExecutionId = request.ExecutionId,
                    Action = request.Action,
                    DelaySeconds = delaySeconds
                },
                DeskPilotJsonContext.Default.PowerCountdownStartedPayload)
        });

        var cancelledByUser = false;
        var countdownMessage = request.CountdownMessage ?? "Save your work before continuing.";
        // With delaySeconds 3, progress goes out with 3, 2 and 1 remaining, one second apart, and
        // the action runs about three seconds after the start.
        for (var remaining = delaySeconds; remaining > 0; remaining--)
        {
            // Catches a cancel that landed between the end of a delay and the next broadcast.
            if (cts.Token.IsCancellationRequested)
            {
                cancelledByUser = true;
                break;
            }

            _pipeHost.Broadcast(new MessageEnvelope
            {
                Type = MessageType.PowerActionProgress,
                Payload = JsonSerializer.SerializeToElement(
                    new PowerActionProgressPayload
                    {
                        ExecutionId = request.ExecutionId,
                        Action = request.Action,
                        RemainingSeconds = remaining,
                        Message = $"{request.Action} in {remaining}s. {countdownMessage}",
                        CancellationAvailable = opts.AllowCancelPowerActions
                    },
                    DeskPilotJsonContext.Default.PowerActionProgressPayload)
            });

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                cancelledByUser = true;
                break;
            }
        }

        // Cleared before persisting so a late cancel cannot signal a countdown that has already
        // ended; a slot that a newer countdown took over stays with it.
        lock (_gate)
        {
            if (_pendingCts == cts)
            {
                _pendingCts = null;
                _pendingExecutionId = null;
            }
        }

        // A cancelled countdown is still persisted and cached, so a retry with the same execution
        // id returns this failure instead of restarting the countdown.
        if (cancelledByUser)
        {
            var cancelled = new CommandCompletedPayload
            {
                ExecutionId = request.ExecutionId,
                Success = false,
                DurationMs = (long)(_timeProvider.GetUtcNow() - started).TotalMilliseconds,
                ErrorCode = ErrorCode.Cancelled.ToString(),
                ErrorMessage = "User cancelled during countdown."
            };
            _pipeHost.Broadcast(new MessageEnvelope
            {
                Type = MessageType.PowerActionCancel,
                Payload = JsonSerializer.SerializeToElement(
                    new PowerCountdownEndedPayload(request.ExecutionId),
                    DeskPilotJsonContext.Default.PowerCountdownEndedPayload)
            });
            await PersistAsync(cancelled, cancellationToken).ConfigureAwait(false);
            _idempotency.TryAdd(request.ExecutionId, cancelled);
            return cancelled;
        }

        // DurationMs here is taken before PowerManager runs, so on success it covers only the
        // countdown; the failure path measures again after the call.
        var result = new CommandCompletedPayload
        {
            ExecutionId = request.ExecutionId,
            Success = true,
            ExitCode = 0,
            DurationMs = (long)(_timeProvider.GetUtcNow() - started).TotalMilliseconds
        };

        // Errors from the power call become a failed result rather than an exception, so the
        // outcome is still stored and cached.
        try
        {
            PowerManager.Execute(request.Action, 0);
        }
        catch (Exception ex)
        {
            result = new CommandCompletedPayload
            {
                ExecutionId = request.ExecutionId,
                Success = false,
                DurationMs = (long)(_timeProvider.GetUtcNow() - started).TotalMilliseconds,
                ErrorCode = ErrorCode.PowerActionFailed.ToString(),
                ErrorMessage = ex.Message
            };
        }

        await PersistAsync(result, cancellationToken).ConfigureAwait(false);
        _idempotency.TryAdd(request.ExecutionId, result);
        return result;
    }

    /// <summary>
    /// Cancels this service's countdown if one is pending, then asks PowerManager to cancel a
    /// shutdown in every case. It reports success without checking whether anything was pending. An
    /// exception from CancelShutdown is not caught, so in that case nothing is persisted.
    /// </summary>
    private async Task<CommandCompletedPayload> CancelPendingAsync(
        PowerActionRequestPayload request,
        CancellationToken cancellationToken)
    {
        var started = _timeProvider.GetUtcNow();
        Guid? pending;
        lock (_gate)
        {
            pending = _pendingExecutionId;
        }

        if (pending is { } executionId)
        {
            Cancel(executionId);
        }

        PowerManager.CancelShutdown();

        var result = new CommandCompletedPayload
        {
            ExecutionId = request.ExecutionId,
            Success = true,
            ExitCode = 0,
            DurationMs = (long)(_timeProvider.GetUtcNow() - started).TotalMilliseconds
        };
        await PersistAsync(result, cancellationToken).ConfigureAwait(false);
        _idempotency.TryAdd(request.ExecutionId, result);
        return result;
    }

    private async Task<CommandCompletedPayload> RunImmediateAsync(
        PowerActionRequestPayload request,
        CancellationToken cancellationToken)
    {
        var started = _timeProvider.GetUtcNow();
        CommandCompletedPayload result;
        try
        {
            PowerManager.Execute(request.Action, 0);
            // Unlike the countdown path, DurationMs here is measured after PowerManager returns.
            result = new CommandCompletedPayload
            {
                ExecutionId = request.ExecutionId,
                Success = true,
                ExitCode = 0,
                DurationMs = (long)(_timeProvider.GetUtcNow() - started).TotalMilliseconds
            };
        }
        catch (Exception ex)
        {
            result = new CommandCompletedPayload
            {
                ExecutionId = request.ExecutionId,
                Success = false,
                DurationMs = (long)(_timeProvider.GetUtcNow() - started).TotalMilliseconds,
                ErrorCode = ErrorCode.PowerActionFailed.ToString(),
                ErrorMessage = ex.Message
            };
        }

        await PersistAsync(result, cancellationToken).ConfigureAwait(false);
        _idempotency.TryAdd(request.ExecutionId, result);
        return result;
    }

    /// <summary>
    /// Adds the execution row and its audit event, then writes both in one SaveChangesAsync, so
    /// either both are saved or neither is. The audit text carries the error code, which is empty
    /// on success.
    /// </summary>
    private async Task PersistAsync(CommandCompletedPayload result, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ServiceDbContext>();
        db.ProcessedExecutions.Add(new ProcessedExecutionEntity
        {
            ExecutionId = result.ExecutionId,
            ProcessedAt = _timeProvider.GetUtcNow(),
            Success = result.Success,
            ResultJson = JsonSerializer.Serialize(result, DeskPilotJsonContext.Default.CommandCompletedPayload)
        });
        db.AuditEvents.Add(new ServiceAuditEntity
        {
            Id = Guid.CreateVersion7(),
            CreatedAt = _timeProvider.GetUtcNow(),
            EventType = result.Success ? "PowerActionSucceeded" : "PowerActionFailed",
            Details = $"ExecutionId={result.ExecutionId}; Error={result.ErrorCode}"
        });
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
