namespace DeskPilot.Contracts.Protocol;

using System.Text.Json.Serialization;

using DeskPilot.Contracts.Devices;


/// <summary>
/// The local service announces this device to start pairing. Includes the
/// stable hardware fingerprint hash so the cloud server can dedupe re-pairs to
/// the same physical PC across re-installs.
/// </summary>
public sealed class PairingStartRequest
{
    public required string MachineName { get; init; }
    public string OperatingSystem { get; init; } = "Windows";
    public string Architecture { get; init; } = "x64";
    public string ServiceVersion { get; init; } = "0.1.0";
    /// <summary>
    /// Required so the cloud can match a re-install on the same PC to its earlier pairing.
    /// </summary>
    public required string MachineFingerprintHash { get; init; }
    public DeviceKind Kind { get; init; }
}

public sealed class PairingStartResponse
{
    /// <summary>
    /// The service sends this id back with the code in PairingExchangeRequest.
    /// </summary>
    public required Guid PairingId { get; init; }
    public required string Code { get; init; }
    /// <summary>
    /// After this time the code is no longer expected to pair.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }
}

public sealed class PairingConfirmRequest
{
    public required string Code { get; init; }
    /// <summary>Optional override for the device display name (e.g., user-friendlier).</summary>
    public string? DeviceDisplayName { get; init; }
}

/// <summary>
/// Local service asks the cloud API to complete a pending pairing request.
/// The service sends the pairing id and code; the cloud server returns the device
/// credential the service then keeps securely.
/// </summary>
public sealed class PairingExchangeRequest
{
    public required Guid PairingId { get; init; }
    public required string Code { get; init; }
}

public sealed class PairingExchangeResponse
{
    public required Guid DeviceId { get; init; }
    /// <summary>
    /// Long-lived secret the service stores and later sends in DeviceTokenRequest to get fresh
    /// access tokens.
    /// </summary>
    public required string DeviceCredential { get; init; }
    public required string AccessToken { get; init; }
    /// <summary>
    /// When this passes, a new token is fetched with DeviceTokenRequest.
    /// </summary>
    public DateTimeOffset AccessTokenExpiresAt { get; init; }
    public string? AccountEmail { get; init; }
}

/// <summary>Refresh the local service's cloud access token using the device credential.</summary>
public sealed class DeviceTokenRequest
{
    public required Guid DeviceId { get; init; }
    public required string DeviceCredential { get; init; }
}

public sealed class DeviceTokenResponse
{
    public required string AccessToken { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public string? AccountEmail { get; init; }
}
