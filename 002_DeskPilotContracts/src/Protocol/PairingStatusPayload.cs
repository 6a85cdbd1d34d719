/*
 * Pairing state snapshot: paired and cloud-connected flags, plus an optional device id, pairing
 * id, code with its expiry, message and account email.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Protocol;

public sealed class PairingStatusPayload
{
    public bool IsPaired { get; init; }

    public bool IsCloudConnected { get; init; }

    public Guid? DeviceId { get; init; }

    public Guid? PairingId { get; init; }

    public string? Code { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public string? Message { get; init; }

    public string? AccountEmail { get; init; }
}
