/*
 * Defines the one envelope type used on both the local pipe and the WebSocket, and the payload
 * classes carried inside it. The Create factories stamp SentAt from an injected TimeProvider. The
 * generic overload also serializes a typed payload into a JsonElement using the source-generated
 * DeskPilotJsonContext, so any payload type sent that way must be registered there. Type names the
 * kind of message, and CorrelationId can point back at the message being answered.
 */
namespace DeskPilot.Contracts.Protocol;

using System.Text.Json;

using DeskPilot.Contracts.Commands;


/// <summary>
/// Common envelope used for both local agent pipe messages and WebSocket payloads.
/// </summary>
public sealed class MessageEnvelope
{
    /// <summary>
    /// Defaults to the sender's compiled protocol constant, so a receiver can compare it with its
    /// own.
    /// </summary>
    public int ProtocolVersion { get; init; } = ProtocolConstants.ProtocolVersion;
    /// <summary>
    /// Each envelope gets a new time-ordered version 7 GUID unless an initializer sets one
    /// explicitly.
    /// </summary>
    public Guid MessageId { get; init; } = Guid.CreateVersion7();
    public required MessageType Type { get; init; }
    /// <summary>
    /// SentAt has no default, so an envelope built with a plain object initializer instead of
    /// Create carries default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset SentAt { get; init; }
    public Guid? DeviceId { get; init; }
    public Guid? CorrelationId { get; init; }
    /// <summary>
    /// Stays null when the envelope is built by the non-generic Create.
    /// </summary>
    public JsonElement? Payload { get; init; }

    /// <summary>
    /// Creates an envelope with an injected timestamp — use this from production code so tests can
    /// pin <c>TimeProvider</c>.
    /// </summary>
    public static MessageEnvelope Create(
        MessageType type,
        TimeProvider timeProvider,
        Guid? deviceId = null,
        Guid? correlationId = null)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        // No payload is set here, which suits messages whose meaning lies entirely in Type and the
        // ids.
        return new MessageEnvelope
        {
            Type = type,
            SentAt = timeProvider.GetUtcNow(),
            DeviceId = deviceId,
            CorrelationId = correlationId,
        };
    }

    /// <summary>
    /// Creates an envelope and serializes the given payload using the contracts JSON context.
    /// </summary>
    public static MessageEnvelope Create<T>(
        MessageType type,
        T payload,
        TimeProvider timeProvider,
        Guid? deviceId = null,
        Guid? inReplyTo = null)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        // GetTypeInfo returns null for a type the context does not know, and that null is turned
        // into an exception instead of falling back to reflection-based serialization.
        var typeInfo = DeskPilotJsonContext.Default.GetTypeInfo(typeof(T))
            ?? throw new InvalidOperationException($"Type {typeof(T).Name} is not registered in DeskPilotJsonContext.");

        // The inReplyTo argument is stored as CorrelationId, so a reply such as a completion
        // payload can be matched to the message it answers.
        return new MessageEnvelope
        {
            Type = type,
            SentAt = timeProvider.GetUtcNow(),
            DeviceId = deviceId,
            CorrelationId = inReplyTo,
            Payload = JsonSerializer.SerializeToElement(payload, typeInfo),
        };
    }
}

public sealed class AgentHelloPayload
{
    /// <summary>
    /// As on the envelope, this defaults to the shared protocol constant rather than being filled
    /// in by callers.
    /// </summary>
    public int ProtocolVersion { get; init; } = ProtocolConstants.ProtocolVersion;
    public required string AgentVersion { get; init; }
    public int SessionId { get; init; }
    public required string UserSid { get; init; }
    public required string UserName { get; init; }
    public required string Nonce { get; init; }
}

public sealed class ServiceHelloPayload
{
    public int ProtocolVersion { get; init; } = ProtocolConstants.ProtocolVersion;
    public required string ServiceVersion { get; init; }
    public Guid? DeviceId { get; init; }
    public bool Authenticated { get; init; }
    public required string Nonce { get; init; }
}

public sealed class CommandExecutePayload
{
    public required Guid ExecutionId { get; init; }
    public required Guid CommandId { get; init; }
    public DateTimeOffset RequestedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public string? Source { get; init; }
}

public sealed class CommandAcceptedPayload
{
    public required Guid ExecutionId { get; init; }
}

public sealed class CommandCompletedPayload
{
    public required Guid ExecutionId { get; init; }
    public bool Success { get; init; }
    public int? ExitCode { get; init; }
    public long DurationMs { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class PowerActionRequestPayload
{
    public required Guid ExecutionId { get; init; }
    public required PrivilegedAction Action { get; init; }
    /// <summary>
    /// Unless set otherwise, a request asks for a 30-second delay with a local warning and
    /// cancellation allowed, while Approved starts false.
    /// </summary>
    public int DelaySeconds { get; init; } = 30;
    public DateTimeOffset RequestedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public bool ShowLocalWarning { get; init; } = true;
    public bool AllowCancel { get; init; } = true;
    public bool Approved { get; init; }
    public string? CountdownMessage { get; init; }
}

public sealed class PowerActionProgressPayload
{
    public required Guid ExecutionId { get; init; }
    public required PrivilegedAction Action { get; init; }
    /// <summary>
    /// Seconds left in the countdown at the time of this progress report.
    /// </summary>
    public int RemainingSeconds { get; init; }
    public string? Message { get; init; }
    public bool CancellationAvailable { get; init; }
}

public sealed class PowerCountdownStartedPayload
{
    public required Guid ExecutionId { get; init; }
    public required PrivilegedAction Action { get; init; }
    public int DelaySeconds { get; init; }
}

/// <summary>
/// A positional record whose only content is the id of the execution whose countdown ended.
/// </summary>
public sealed record PowerCountdownEndedPayload(Guid ExecutionId);

public sealed class ServiceStatusPayload
{
    public bool IsRunning { get; init; }
    public required string ServiceVersion { get; init; }
    public Guid? DeviceId { get; init; }
    public bool IsAuthenticated { get; init; }
    public bool IsCloudConnected { get; init; }
    public string? AccountEmail { get; init; }
    public string? CloudIssue { get; init; }
    /// <summary>
    /// PairingCode and PairingExpiresAt are both nullable, so either can be absent from a status
    /// report.
    /// </summary>
    public string? PairingCode { get; init; }
    public DateTimeOffset? PairingExpiresAt { get; init; }
    public int ConnectedAgentCount { get; init; }
    public bool HasPendingPowerAction { get; init; }
    public DateTimeOffset UtcNow { get; init; }
}
