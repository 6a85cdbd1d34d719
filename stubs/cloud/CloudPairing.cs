namespace DeskPilot.CloudStandIn;

/// <summary>
/// Stand-in for the cloud server: one pending pairing, confirmed by a person for an account.
/// </summary>
public sealed class CloudPairing
{
    public required Guid PairingId { get; init; }
    public required string Code { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public string? AccountEmail { get; set; }
}
