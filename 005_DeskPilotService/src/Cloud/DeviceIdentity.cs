namespace DeskPilot.Service.Cloud;

/// <summary>
/// What pairing leaves on this PC: the device's id, its long-lived credential and its account.
/// </summary>
public sealed record DeviceIdentity(Guid DeviceId, string DeviceCredential, string? AccountEmail);
