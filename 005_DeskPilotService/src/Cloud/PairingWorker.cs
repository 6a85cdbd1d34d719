/*
 * Asks the cloud to start a pairing and then polls the exchange endpoint in the background until
 * the code is confirmed, refused or expired. StartAsync posts the start request, swaps in a new
 * cancellation source that stops the previous poller, publishes the session in ActiveSession and
 * launches PollExchangeAsync without awaiting it. On success the poller saves the returned
 * identity to the credential store. When it ends, it clears ActiveSession only if no newer session
 * took its place.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using DeskPilot.Contracts.Devices;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Infrastructure.Options;
using DeskPilot.Service.Network;
using Microsoft.Extensions.Options;

namespace DeskPilot.Service.Cloud;

/// <summary>
/// Starts pairing with the cloud, then polls for the exchange until the code is confirmed (the
/// credentials are saved and the cloud link picks them up) or expires.
/// </summary>
public sealed class PairingWorker(
    ILogger<PairingWorker> logger,
    IOptions<ServiceOptions> options,
    TimeProvider timeProvider,
    HttpClient httpClient,
    DeviceCredentialStore credentialStore,
    NetworkInfoDetector networkDetector)
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private CancellationTokenSource? _polling;

    /// <summary>
    /// The pending pairing; null when none.
    /// </summary>
    public PairingStartResponse? ActiveSession { get; private set; }

    public async Task<PairingStartResponse> StartAsync(CancellationToken cancellationToken)
    {
        var machineName = Environment.MachineName;
        // With no detected adapter the MAC part is empty, so the hash then depends on the machine
        // name alone.
        var fingerprint = SHA256.HashData(Encoding.UTF8.GetBytes($"{machineName}|{networkDetector.DetectPrimary()?.MacAddress}"));
        using var response = await httpClient.PostAsJsonAsync("api/pairing/start", new PairingStartRequest
        {
            MachineName = machineName,
            MachineFingerprintHash = Convert.ToHexString(fingerprint),
            Kind = DeviceKind.Windows,
            ServiceVersion = options.Value.ServiceVersion,
        }, DeskPilotJsonContext.Default.PairingStartRequest, cancellationToken).ConfigureAwait(false);
        // A failed start throws here, before the earlier poller is cancelled, so an attempt
        // already in progress keeps running.
        response.EnsureSuccessStatusCode();
        var session = (await response.Content.ReadFromJsonAsync(DeskPilotJsonContext.Default.PairingStartResponse, cancellationToken).ConfigureAwait(false))!;

        // A new start replaces any earlier attempt, whose polling stops.
        var polling = new CancellationTokenSource();
        Interlocked.Exchange(ref _polling, polling)?.Cancel();
        ActiveSession = session;
        // The poll task is not awaited, so StartAsync returns once the session exists. Polling is
        // not tied to the caller's token, only to the source created above.
        _ = PollExchangeAsync(session, polling.Token);
        return session;
    }

    private async Task PollExchangeAsync(PairingStartResponse session, CancellationToken cancellationToken)
    {
        try
        {
            // Expiry is checked before each wait, so a last request can go out up to one
            // PollInterval after ExpiresAt. For example, with 1 s left the loop waits 2 s and
            // still posts once.
            while (timeProvider.GetUtcNow() < session.ExpiresAt)
            {
                await Task.Delay(PollInterval, timeProvider, cancellationToken).ConfigureAwait(false);
                try
                {
                    using var response = await httpClient.PostAsJsonAsync("api/pairing/exchange", new PairingExchangeRequest
                    {
                        PairingId = session.PairingId,
                        Code = session.Code,
                    }, DeskPilotJsonContext.Default.PairingExchangeRequest, cancellationToken).ConfigureAwait(false);
                    // Only 200 ends in success. Any other status, such as 202 while the code
                    // awaits confirmation, just leads to the next poll.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var exchange = (await response.Content.ReadFromJsonAsync(DeskPilotJsonContext.Default.PairingExchangeResponse, cancellationToken).ConfigureAwait(false))!;
                        credentialStore.Save(new DeviceIdentity(exchange.DeviceId, exchange.DeviceCredential, exchange.AccountEmail));
                        logger.LogInformation("Paired as device {DeviceId} ({Account})", exchange.DeviceId, exchange.AccountEmail);
                        return;
                    }

                    // These two statuses stop polling early and fall through to the expired log
                    // message below.
                    if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                    {
                        break;
                    }
                }
                catch (HttpRequestException ex)
                {
                    // The server may come back before the code expires.
                    logger.LogWarning(ex, "Pairing exchange failed; retrying");
                }
            }

            logger.LogInformation("Pairing {PairingId} expired", session.PairingId);
        }
        catch (OperationCanceledException)
        {
            // replaced by a newer pairing, or the service is stopping
        }
        finally
        {
            // A newer StartAsync may already have set ActiveSession to its own session. Comparing
            // with this poller's session keeps that newer one visible.
            if (ActiveSession == session)
            {
                ActiveSession = null;
            }
        }
    }
}
