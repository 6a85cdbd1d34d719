using System.Collections.Concurrent;
using System.Security.Cryptography;
using DeskPilot.Contracts.Protocol;

namespace DeskPilot.CloudStandIn;

/// <summary>
/// Stand-in for the cloud server: pairings, devices and access tokens, kept in memory.
/// </summary>
public sealed class CloudState(TimeProvider timeProvider)
{
    public static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    private readonly ConcurrentDictionary<Guid, CloudPairing> _pairings = new();
    private readonly ConcurrentDictionary<Guid, CloudDevice> _devices = new();
    private readonly ConcurrentDictionary<string, (Guid DeviceId, DateTimeOffset ExpiresAt)> _tokens = new();

    public DateTimeOffset UtcNow => timeProvider.GetUtcNow();

    public CloudPairing StartPairing()
    {
        var pairing = new CloudPairing
        {
            PairingId = Guid.NewGuid(),
            Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
            ExpiresAt = UtcNow + PairingLifetime,
        };
        _pairings[pairing.PairingId] = pairing;
        return pairing;
    }

    /// <summary>
    /// 200 when confirmed, 404 for an unknown code, 410 once expired.
    /// </summary>
    public int ConfirmPairing(string code, string accountEmail)
    {
        var pairing = _pairings.Values.FirstOrDefault(p => p.Code == code && p.AccountEmail is null);
        if (pairing is null)
        {
            return StatusCodes.Status404NotFound;
        }

        if (UtcNow >= pairing.ExpiresAt)
        {
            return StatusCodes.Status410Gone;
        }

        pairing.AccountEmail = accountEmail;
        return StatusCodes.Status200OK;
    }

    /// <summary>
    /// The device's credentials once the code was confirmed (the pairing is then used up); else the
    /// status: 202 while it waits, 404 for an unknown id or wrong code, 410 once expired.
    /// </summary>
    public (int Status, PairingExchangeResponse? Response) Exchange(PairingExchangeRequest request)
    {
        if (!_pairings.TryGetValue(request.PairingId, out var pairing) || pairing.Code != request.Code)
        {
            return (StatusCodes.Status404NotFound, null);
        }

        if (UtcNow >= pairing.ExpiresAt)
        {
            _pairings.TryRemove(pairing.PairingId, out _);
            return (StatusCodes.Status410Gone, null);
        }

        if (pairing.AccountEmail is null || !_pairings.TryRemove(pairing.PairingId, out _))
        {
            return (StatusCodes.Status202Accepted, null);
        }

        var device = new CloudDevice
        {
            DeviceId = Guid.NewGuid(),
            Credential = NewSecret(),
            AccountEmail = pairing.AccountEmail,
        };
        _devices[device.DeviceId] = device;
        var token = IssueToken(device);
        return (StatusCodes.Status200OK, new PairingExchangeResponse
        {
            DeviceId = device.DeviceId,
            DeviceCredential = device.Credential,
            AccessToken = token.AccessToken,
            AccessTokenExpiresAt = token.ExpiresAt,
            AccountEmail = device.AccountEmail,
        });
    }

    /// <summary>
    /// Null for an unknown or revoked device or a wrong credential.
    /// </summary>
    public DeviceTokenResponse? RequestToken(DeviceTokenRequest request)
    {
        if (!_devices.TryGetValue(request.DeviceId, out var device)
            || device.Revoked
            || !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(device.Credential),
                System.Text.Encoding.UTF8.GetBytes(request.DeviceCredential)))
        {
            return null;
        }

        return IssueToken(device);
    }

    /// <summary>
    /// The device that the request's bearer token belongs to; null without a valid token.
    /// </summary>
    public CloudDevice? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)
            || !_tokens.TryGetValue(header["Bearer ".Length..], out var token)
            || UtcNow >= token.ExpiresAt
            || !_devices.TryGetValue(token.DeviceId, out var device)
            || device.Revoked)
        {
            return null;
        }

        return device;
    }

    public CloudDevice? FindDevice(Guid deviceId) => _devices.GetValueOrDefault(deviceId);

    private DeviceTokenResponse IssueToken(CloudDevice device)
    {
        var response = new DeviceTokenResponse
        {
            AccessToken = NewSecret(),
            ExpiresAt = UtcNow + TokenLifetime,
            AccountEmail = device.AccountEmail,
        };
        _tokens[response.AccessToken] = (device.DeviceId, response.ExpiresAt);
        return response;
    }

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
