/*
 * Runs a background loop that polls Windows interactive sessions every two seconds and, for each
 * session that has a user SID and is neither connected nor already accepting, starts a task that
 * serves that session's own pipe. Each accept task creates the pipe with per-user security, waits
 * for a client, validates an agent.hello handshake, replies with service.hello, stores the
 * connection, then reads and dispatches agent messages until the pipe ends or its token cancels.
 * Four concurrent maps are shared by the poll loop, the accept tasks and outside callers. Session
 * teardown goes through RemoveSessionAsync, called both by the poll loop for disconnected entries
 * and by each accept task's finally block.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Infrastructure.Options;
using DeskPilot.Service.Cloud;
using DeskPilot.Service.Dispatch;
using DeskPilot.Service.Network;
using DeskPilot.Service.Power;
using DeskPilot.Windows.Security;
using DeskPilot.Windows.Sessions;
using Microsoft.Extensions.Options;

namespace DeskPilot.Service.Pipes;

/// <summary>
/// Listens for agents in active interactive sessions. One pipe per session ID.
/// </summary>
public sealed class NamedPipeServerHost(
    ILogger<NamedPipeServerHost> logger,
    IOptions<ServiceOptions> options,
    TimeProvider timeProvider,
    IServiceScopeFactory scopeFactory,
    IServiceProvider services) : BackgroundService
{
    /// <summary>
    /// Connections that completed the handshake, keyed by Windows session ID. An entry is written
    /// only after service.hello has been sent, so lookups never return a pipe that is still
    /// mid-handshake.
    /// </summary>
    private readonly ConcurrentDictionary<int, AgentSessionConnection> _sessions = new();
    /// <summary>
    /// Per-session cancellation sources linked to the host's stopping token. RemoveSessionAsync
    /// cancels and disposes them, which ends one session's receive loop without stopping the host.
    /// </summary>
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _sessionCts = new();
    /// <summary>
    /// Completion sources for commands waiting on a command.completed message from an agent. Each
    /// entry is removed when it completes, so an execution ID resolves at most once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<CommandCompletedPayload>> _pendingCommands = new();
    /// <summary>
    /// Used as a concurrent set (the byte value is ignored) of sessions that have an accept task in
    /// flight. It stops the poll loop from starting a second accept for a session whose first
    /// accept is still waiting for a client.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _acceptingSessions = new();

    /// <summary>
    /// Registers a pending command whose completion will come from another thread.
    /// </summary>
    public TaskCompletionSource<CommandCompletedPayload> RegisterPendingCommand(Guid executionId)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
        // that calls TrySetResult. That thread is the session's receive loop, so a slow
        // continuation cannot stall message reading.
        var tcs = new TaskCompletionSource<CommandCompletedPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A duplicate execution ID throws rather than replacing the existing source, so the first
        // registrant keeps the entry that a completion will resolve.
        if (!_pendingCommands.TryAdd(executionId, tcs))
        {
            throw new DeskPilotException(ErrorCode.DuplicateExecution, $"Execution {executionId} is already pending.");
        }

        return tcs;
    }

    public void CompletePendingCommand(CommandCompletedPayload payload)
    {
        // The entry is removed before its result is set. A repeated or late completion for the
        // same ID finds nothing and is dropped silently, and an unknown ID is also ignored.
        if (_pendingCommands.TryRemove(payload.ExecutionId, out var tcs))
        {
            tcs.TrySetResult(payload);
        }
    }

    /// <summary>
    /// Returns a snapshot array filtered on IsConnected. Agents that dropped but have not yet been
    /// removed are excluded, and callers iterate a copy that concurrent adds or removes cannot
    /// disturb.
    /// </summary>
    public IReadOnlyCollection<AgentSessionConnection> ConnectedAgents =>
        _sessions.Values.Where(s => s.IsConnected).ToArray();

    public bool TryGetSession(int sessionId, out AgentSessionConnection? connection) =>
        _sessions.TryGetValue(sessionId, out connection);

    public async Task BroadcastAsync(MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        // Sends go out one session at a time. A failure on one session is logged and the remaining
        // sessions still receive the envelope.
        foreach (var session in ConnectedAgents)
        {
            try
            {
                await session.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to broadcast to session {SessionId}", session.SessionId);
            }
        }
    }

    /// <summary>
    /// Hands the envelope to BroadcastAsync without waiting for it.
    /// </summary>
    public void Broadcast(MessageEnvelope envelope) => _ = BroadcastAsync(envelope, CancellationToken.None);

    /// <summary>
    /// Returns null without sending when the session is absent or not connected. Exceptions from
    /// the send itself propagate to the caller.
    /// </summary>
    public async Task<AgentSessionConnection?> SendToSessionAsync(int sessionId, MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        if (!_sessions.TryGetValue(sessionId, out var connection) || !connection.IsConnected)
        {
            return null;
        }

        await connection.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
        return connection;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Named pipe host started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The lookup is repeated on every pass, so a user who logs on later is picked up
                // within one poll interval.
                var sessions = SessionEnumerator.GetInteractiveSessions();
                if (sessions.Count == 0)
                {
                    // An empty list is only logged. Cleanup and the delay below still run on this
                    // pass.
                    logger.LogDebug("No interactive sessions with resolvable SID yet");
                }

                foreach (var session in sessions)
                {
                    // Both the pipe's security and the handshake check need the SID, so a session
                    // without one is skipped. It is retried on the next poll.
                    if (string.IsNullOrWhiteSpace(session.UserSid))
                    {
                        logger.LogWarning("Skipping session {SessionId} ({User}) — SID unavailable",
                            session.SessionId, session.UserName);
                        continue;
                    }

                    // This is a cheap pre-check. The TryAdd below is what actually settles a race
                    // on the same session ID.
                    if (_sessions.ContainsKey(session.SessionId) || _acceptingSessions.ContainsKey(session.SessionId))
                    {
                        continue;
                    }

                    // The marker allows only one accept task per session. AcceptSessionAsync's
                    // finally removes it, after which a later poll may start a new accept if the
                    // session still has no stored connection.
                    if (_acceptingSessions.TryAdd(session.SessionId, 0))
                    {
                        // The task is not awaited because an accept can wait indefinitely for a
                        // client. AcceptSessionAsync catches its own exceptions, so the discarded
                        // task never faults unobserved.
                        _ = AcceptSessionAsync(session, stoppingToken);
                    }
                }

                // Cleanup dead sessions
                foreach (var sessionId in _sessions.Keys.ToArray())
                {
                    // A dropped connection stays in the map until this sweep or its accept task's
                    // finally runs. Both may call RemoveSessionAsync, and the TryRemove calls
                    // there make the second call do nothing.
                    if (_sessions.TryGetValue(sessionId, out var conn) && !conn.IsConnected)
                    {
                        await RemoveSessionAsync(sessionId).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any error other than cancellation is logged and polling continues on the next
                // pass.
                logger.LogError(ex, "Error while managing named pipe sessions");
            }

            // On shutdown the delay throws OperationCanceledException, which ends ExecuteAsync. It
            // sits outside the try, so that exception is not swallowed by the filter above.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task AcceptSessionAsync(WindowsSessionInfo session, CancellationToken stoppingToken)
    {
        // Each session gets its own pipe name, e.g. session 3 yields "{NamedPipeBaseName}-3".
        var pipeName = $"{ProtocolConstants.NamedPipeBaseName}-{session.SessionId}";
        NamedPipeServerStream? pipe = null;

        try
        {
            // The null-forgiving operator relies on ExecuteAsync having skipped sessions whose SID
            // is blank.
            var security = NamedPipeSecurityFactory.CreateSessionPipeSecurity(session.UserSid!);
            // With maxNumberOfServerInstances set to 1, only one server instance exists for this
            // name, so each session serves one agent at a time.
            pipe = NamedPipeServerStreamAcl.Create(
                pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: 0,
                outBufferSize: 0,
                security,
                HandleInheritability.None);

            logger.LogInformation("Waiting for agent on pipe {PipeName} (session {SessionId}, user {User})",
                pipeName, session.SessionId, session.UserName);

            // There is no timeout here; only stoppingToken ends the wait. The accepting marker
            // stays set throughout, which blocks duplicate accepts.
            await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);

            // Handshake
            var helloEnvelope = await PipeFraming.ReadAsync(pipe, stoppingToken).ConfigureAwait(false)
                ?? throw new DeskPilotException(ErrorCode.PipeHandshakeFailed, "Expected agent.hello.");

            // The first framed message must be agent.hello with a payload. Anything else throws,
            // the catch below logs it, and the finally disposes the pipe.
            if (helloEnvelope.Type != MessageType.AgentHello || helloEnvelope.Payload is null)
            {
                throw new DeskPilotException(ErrorCode.PipeHandshakeFailed, "Expected agent.hello.");
            }

            var hello = JsonSerializer.Deserialize(helloEnvelope.Payload.Value, DeskPilotJsonContext.Default.AgentHelloPayload)
                        ?? throw new DeskPilotException(ErrorCode.PipeHandshakeFailed, "Invalid agent.hello payload.");

            // Throws if the protocol version, session ID or user SID does not match, or if the
            // nonce is blank.
            ValidateHandshake(session, hello);

            var connection = new AgentSessionConnection(
                pipe,
                session.SessionId,
                hello.UserSid,
                hello.UserName,
                hello.AgentVersion);

            // Credentials are loaded fresh for each handshake. A null result reports Authenticated
            // false and a null DeviceId.
            var credentialStore = services.GetRequiredService<DeviceCredentialStore>();
            var storedCredentials = credentialStore.Load();

            // The agent's nonce is echoed back so the agent can tie this reply to its own hello.
            var serviceHello = MessageEnvelope.Create(
                MessageType.ServiceHello,
                new ServiceHelloPayload
                {
                    ServiceVersion = options.Value.ServiceVersion,
                    DeviceId = storedCredentials?.DeviceId,
                    Authenticated = storedCredentials is not null,
                    Nonce = hello.Nonce
                },
                timeProvider);

            // The reply is sent before the connection is stored, so Broadcast and
            // SendToSessionAsync cannot send anything ahead of service.hello.
            await connection.SendAsync(serviceHello, stoppingToken).ConfigureAwait(false);

            // The source is linked to stoppingToken, so either host shutdown or RemoveSessionAsync
            // cancels this session's loop.
            var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // The indexer overwrites any stale entries for a reused session ID. The cancellation
            // source is stored before the connection, so a stored connection can always be
            // cancelled.
            _sessionCts[session.SessionId] = sessionCts;
            _sessions[session.SessionId] = connection;
            // From here the stored connection owns the pipe and RemoveSessionAsync disposes it. The
            // finally block disposes only a pipe whose connection was never stored.
            pipe = null;

            logger.LogInformation(
                "Agent connected: session={SessionId} user={User} version={Version}",
                session.SessionId, hello.UserName, hello.AgentVersion);

            // Runs until disconnect, a null message or cancellation. The finally block then tears
            // the session down.
            await RunSessionLoopAsync(connection, sessionCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            // Handshake failures, pipe errors and per-session cancellation end up here, because
            // that cancellation does not set stoppingToken. The next poll may then start a fresh
            // accept.
            logger.LogWarning(ex, "Session {SessionId} pipe failed", session.SessionId);
        }
        finally
        {
            // This is non-null only when the code failed before the connection was stored.
            if (pipe is not null)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
            }

            // The marker is cleared before the session is removed, so the poll loop still skips
            // this ID while its connection is in the map. Once removed, the ID can be accepted
            // again.
            _acceptingSessions.TryRemove(session.SessionId, out _);
            await RemoveSessionAsync(session.SessionId).ConfigureAwait(false);
        }
    }

    private async Task RunSessionLoopAsync(AgentSessionConnection connection, CancellationToken cancellationToken)
    {
        // Checks both the token and the connection state, so a connection that is cancelled or
        // already dropped stops before another read.
        while (!cancellationToken.IsCancellationRequested && connection.IsConnected)
        {
            var message = await connection.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            // A null from ReceiveAsync ends the loop normally. AcceptSessionAsync then removes the
            // session.
            if (message is null)
            {
                break;
            }

            // Messages from one agent are handled one at a time, in order. A handler awaiting
            // cloud work delays that agent's next message, which is why power requests are started
            // without awaiting.
            await HandleAgentMessageAsync(connection, message, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task HandleAgentMessageAsync(AgentSessionConnection connection, MessageEnvelope message, CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            // The status reply combines stored credentials with the live cloud and pairing
            // workers.
            case MessageType.ServiceStatusRequest:
                var credentialStore = services.GetRequiredService<DeviceCredentialStore>();
                var statusCloudWorker = services.GetRequiredService<CloudConnectionWorker>();
                var statusPairingWorker = services.GetRequiredService<PairingWorker>();
                var storedIdentity = credentialStore.Load();
                var activePairing = statusPairingWorker.ActiveSession;
                // DeviceId prefers the stored identity and falls back to the cloud worker's value.
                // CloudIssue is "None" when connected or when unpaired; only a paired but
                // disconnected device reports the worker's issue.
                var statusPayload = new ServiceStatusPayload
                {
                    IsRunning = true,
                    ServiceVersion = options.Value.ServiceVersion,
                    DeviceId = storedIdentity is not null ? storedIdentity.DeviceId : statusCloudWorker.DeviceId,
                    IsAuthenticated = storedIdentity is not null,
                    IsCloudConnected = statusCloudWorker.IsCloudConnected,
                    AccountEmail = storedIdentity?.AccountEmail,
                    CloudIssue = statusCloudWorker.IsCloudConnected ? "None" : storedIdentity is null ? "None" : statusCloudWorker.CloudIssue,
                    PairingCode = activePairing?.Code,
                    PairingExpiresAt = activePairing?.ExpiresAt,
                    ConnectedAgentCount = ConnectedAgents.Count,
                    HasPendingPowerAction = PowerActionCoordinator.Instance?.HasPending ?? false,
                    UtcNow = timeProvider.GetUtcNow()
                };
                // inReplyTo carries the request's MessageId so the agent can match the reply.
                await connection.SendAsync(
                    MessageEnvelope.Create(MessageType.ServiceStatus, statusPayload, timeProvider, inReplyTo: message.MessageId),
                    cancellationToken).ConfigureAwait(false);
                break;

            // Progress notifications from the agent need no action or reply.
            case MessageType.AgentStatus:
            case MessageType.CommandAccepted:
            case MessageType.CommandStarted:
                break;

            // Success or failure, the agent always receives a PairingStatus reply. A failure
            // reports IsPaired false along with the exception message.
            case MessageType.PairingStartRequest:
                try
                {
                    var pairingWorker = services.GetRequiredService<PairingWorker>();
                    // On success, the reply carries the pairing ID, code and expiry, and IsPaired
                    // is read from the credential store.
                    var session = await pairingWorker.StartAsync(cancellationToken).ConfigureAwait(false);
                    await connection.SendAsync(
                        MessageEnvelope.Create(MessageType.PairingStatus, new PairingStatusPayload
                        {
                            IsPaired = services.GetRequiredService<DeviceCredentialStore>().HasCredentials,
                            PairingId = session.PairingId,
                            Code = session.Code,
                            ExpiresAt = session.ExpiresAt,
                            Message = "Digite este código no painel web para parear."
                        }, timeProvider, inReplyTo: message.MessageId),
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Pairing start failed");
                    await connection.SendAsync(
                        MessageEnvelope.Create(MessageType.PairingStatus, new PairingStatusPayload
                        {
                            IsPaired = false,
                            Message = $"Falha ao iniciar pareamento: {ex.Message}"
                        }, timeProvider, inReplyTo: message.MessageId),
                        cancellationToken).ConfigureAwait(false);
                }

                break;

            // The when guard means a publish request without a payload falls through to default
            // and gets no reply.
            case MessageType.CommandsPublishRequest when message.Payload is not null:
                var publishRequest = JsonSerializer.Deserialize(
                    message.Payload.Value,
                    DeskPilotJsonContext.Default.CommandsPublishRequestPayload);

                CommandsPublishResultPayload publishResult;
                try
                {
                    // A null payload is thrown inside the try, so it becomes a failure result that
                    // is sent back rather than an exception escaping the handler.
                    if (publishRequest is null)
                    {
                        throw new DeskPilotException(ErrorCode.InvalidMessage, "Payload inválido.");
                    }

                    var cloudWorker = services.GetRequiredService<CloudConnectionWorker>();
                    await cloudWorker.PublishCommandsAsync(publishRequest.Commands, cancellationToken).ConfigureAwait(false);
                    // PublishedCount is the number of commands submitted; for example, 5 commands
                    // that publish without error report 5.
                    publishResult = new CommandsPublishResultPayload
                    {
                        Success = true,
                        PublishedCount = publishRequest.Commands.Count
                    };
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Commands publish failed");
                    // On any failure, the count is 0 and the exception message is returned so the
                    // agent can display it.
                    publishResult = new CommandsPublishResultPayload
                    {
                        Success = false,
                        PublishedCount = 0,
                        ErrorMessage = ex.Message
                    };
                }

                await connection.SendAsync(
                    MessageEnvelope.Create(MessageType.CommandsPublishResult, publishResult, timeProvider, inReplyTo: message.MessageId),
                    cancellationToken).ConfigureAwait(false);
                break;

            // Like the publish case, any exception becomes a failure result, so the agent always
            // gets a NetworkInfoResult reply.
            case MessageType.NetworkInfoRequest:
                NetworkInfoResultPayload networkResult;
                try
                {
                    var cloudWorker = services.GetRequiredService<CloudConnectionWorker>();
                    networkResult = await cloudWorker.DetectAndPublishNetworkAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Network info request failed");
                    networkResult = new NetworkInfoResultPayload
                    {
                        Success = false,
                        ErrorMessage = ex.Message
                    };
                }

                await connection.SendAsync(
                    MessageEnvelope.Create(MessageType.NetworkInfoResult, networkResult, timeProvider, inReplyTo: message.MessageId),
                    cancellationToken).ConfigureAwait(false);
                break;

            case MessageType.CommandCompleted when message.Payload is not null:
                // Resolves the in-flight request awaiting this execution's completion.
                var completed = JsonSerializer.Deserialize(message.Payload.Value, DeskPilotJsonContext.Default.CommandCompletedPayload);
                // Completion is keyed by ExecutionId, so it wakes whichever caller registered that
                // ID through RegisterPendingCommand.
                if (completed is not null)
                {
                    CompletePendingCommand(completed);
                }

                break;

            // The cancel request reuses the power request payload shape and only its ExecutionId
            // is used. No reply is sent, and nothing happens if the coordinator instance is null.
            case MessageType.PowerActionCancel when message.Payload is not null:
                var cancelRequest = JsonSerializer.Deserialize(message.Payload.Value, DeskPilotJsonContext.Default.PowerActionRequestPayload);
                if (cancelRequest is null)
                {
                    break;
                }

                var coordinator = PowerActionCoordinator.Instance;
                coordinator?.Cancel(cancelRequest.ExecutionId);
                break;

            // Requests without a payload, or whose payload deserializes to null, are dropped
            // without a reply.
            case MessageType.PowerActionRequest when message.Payload is not null:
                var request = JsonSerializer.Deserialize(message.Payload.Value, DeskPilotJsonContext.Default.PowerActionRequestPayload);
                if (request is null)
                {
                    break;
                }

                // Fire-and-forget.
                _ = HandlePowerRequestAsync(connection, request);
                break;

            default:
                // Unknown types are logged at debug level and the loop continues with the next
                // message.
                logger.LogDebug("Unhandled agent message type {Type}", message.Type);
                break;
        }
    }

    /// <summary>
    /// Runs detached from the receive loop and uses CancellationToken.None, so the action and its
    /// reply do not depend on the session token. Errors, including a send to an agent that has
    /// since disconnected, are only logged.
    /// </summary>
    private async Task HandlePowerRequestAsync(AgentSessionConnection connection, PowerActionRequestPayload request)
    {
        try
        {
            // Fresh scope for the dispatcher.
            await using var scope = scopeFactory.CreateAsyncScope();
            // The dispatcher is resolved from the new scope, and that scope is disposed when this
            // method exits.
            var dispatcher = scope.ServiceProvider.GetRequiredService<PrivilegedActionDispatcher>();

            var resultPayload = await dispatcher.DispatchAsync(
                request.Action,
                request.ExecutionId,
                null,
                request.ExpiresAt,
                CancellationToken.None).ConfigureAwait(false);

            // Success selects the completed type and failure the failed type. The reply is
            // correlated by the request's ExecutionId, not by the envelope's MessageId.
            var envelope = MessageEnvelope.Create(
                resultPayload.Success ? MessageType.PowerActionCompleted : MessageType.PowerActionFailed,
                resultPayload,
                timeProvider,
                inReplyTo: request.ExecutionId);

            await connection.SendAsync(envelope, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Power action {ExecutionId} failed", request.ExecutionId);
        }
    }

    /// <summary>
    /// Checks run in order and the first mismatch throws, so a protocol version mismatch is
    /// reported before any session or SID mismatch.
    /// </summary>
    private static void ValidateHandshake(WindowsSessionInfo session, AgentHelloPayload payload)
    {
        if (payload.ProtocolVersion != ProtocolConstants.ProtocolVersion)
        {
            throw new DeskPilotException(ErrorCode.ProtocolVersionMismatch, $"Agent protocol {payload.ProtocolVersion} != {ProtocolConstants.ProtocolVersion}.");
        }

        if (payload.SessionId != session.SessionId)
        {
            throw new DeskPilotException(ErrorCode.PipeHandshakeFailed, $"Session ID mismatch: agent={payload.SessionId}, expected={session.SessionId}.");
        }

        // SIDs are compared ordinally and case-insensitively, so a difference in letter case alone
        // still passes.
        if (!string.Equals(payload.UserSid, session.UserSid, StringComparison.OrdinalIgnoreCase))
        {
            throw new DeskPilotException(ErrorCode.PipeHandshakeFailed,
                $"User SID mismatch during handshake.");
        }

        // The nonce is only required to be non-blank. Its value is echoed unchanged in
        // service.hello.
        if (string.IsNullOrWhiteSpace(payload.Nonce))
        {
            throw new DeskPilotException(ErrorCode.PipeHandshakeFailed, "Nonce is required.");
        }
    }

    /// <summary>
    /// Each step is skipped when its key is already gone, so repeat calls from the poll loop and an
    /// accept task's finally do no extra work.
    /// </summary>
    private async Task RemoveSessionAsync(int sessionId)
    {
        if (_sessions.TryRemove(sessionId, out var connection))
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            logger.LogInformation("Agent disconnected: session={SessionId}", sessionId);
        }

        if (_sessionCts.TryRemove(sessionId, out var cts))
        {
            // Cancelling wakes the session's pending ReceiveAsync when the poll loop removes the
            // session before its accept task notices the disconnect.
            await cts.CancelAsync().ConfigureAwait(false);
            cts.Dispose();
        }
    }
}
