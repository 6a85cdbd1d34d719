using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Infrastructure.Options;
using DeskPilot.Service.Dispatch;
using DeskPilot.Service.Network;
using Microsoft.Extensions.Options;

namespace DeskPilot.Service.Cloud;

/// <summary>
/// The device's link to the cloud while it has credentials: a token, then the device socket, over
/// which it answers the cloud's requests; after a drop it connects again after a delay.
/// </summary>
public sealed class CloudConnectionWorker(
    ILogger<CloudConnectionWorker> logger,
    IOptions<ServiceOptions> options,
    TimeProvider timeProvider,
    IServiceScopeFactory scopeFactory,
    HttpClient httpClient,
    DeviceCredentialStore credentialStore,
    NetworkInfoDetector networkDetector,
    WakeOnLanSender wakeOnLan) : BackgroundService
{
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private DeviceTokenResponse? _token;

    public Guid? DeviceId { get; private set; }
    public bool IsCloudConnected { get; private set; }

    /// <summary>
    /// None, NeedsRepairing or Unavailable (shared/cloud-protocol.md).
    /// </summary>
    public string CloudIssue { get; private set; } = "None";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (credentialStore.Load() is { } identity)
            {
                try
                {
                    await RunLinkAsync(identity, stoppingToken).ConfigureAwait(false);
                    CloudIssue = credentialStore.HasCredentials ? "Unavailable" : "NeedsRepairing";
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Cloud link failed");
                    CloudIssue = ex is DeskPilotException { Code: ErrorCode.Unauthorized } ? "NeedsRepairing" : "Unavailable";
                }
                finally
                {
                    IsCloudConnected = false;
                }
            }

            await Task.Delay(RetryDelay, timeProvider, stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Throws a DeskPilotException when this PC is not paired or the cloud refuses the list.
    /// </summary>
    public async Task PublishCommandsAsync(List<PublishCommandItem> commands, CancellationToken cancellationToken)
    {
        var identity = credentialStore.Load()
            ?? throw new DeskPilotException(ErrorCode.Unauthorized, "Este PC ainda não está pareado.");
        await PostAsync(identity, "api/devices/commands", new CommandsPublishRequestPayload { Commands = commands },
            DeskPilotJsonContext.Default.CommandsPublishRequestPayload, cancellationToken).ConfigureAwait(false);
    }

    public async Task<NetworkInfoResultPayload> DetectAndPublishNetworkAsync(CancellationToken cancellationToken)
    {
        if (networkDetector.DetectPrimary() is not var (mac, broadcast))
        {
            return new NetworkInfoResultPayload { Success = false, ErrorMessage = "Nenhuma placa de rede ativa com IPv4 e gateway foi encontrada." };
        }

        if (credentialStore.Load() is not { } identity)
        {
            return new NetworkInfoResultPayload
            {
                Success = true,
                MacAddress = mac,
                BroadcastAddress = broadcast,
                ErrorMessage = $"MAC {mac} detectado, mas este PC ainda não está pareado: não foi registrado no servidor.",
            };
        }

        await PostAsync(identity, "api/devices/network", new DeviceNetworkInfoPayload
        {
            DeviceId = identity.DeviceId,
            MacAddress = mac,
            BroadcastAddress = broadcast,
        }, DeskPilotJsonContext.Default.DeviceNetworkInfoPayload, cancellationToken).ConfigureAwait(false);
        return new NetworkInfoResultPayload { Success = true, MacAddress = mac, BroadcastAddress = broadcast, PublishedToServer = true };
    }

    private async Task RunLinkAsync(DeviceIdentity identity, CancellationToken stoppingToken)
    {
        DeviceId = identity.DeviceId;
        var token = await RequestTokenAsync(identity, stoppingToken).ConfigureAwait(false);
        var serverUrl = new UriBuilder(new Uri(httpClient.BaseAddress!, "api/devices/socket"));
        serverUrl.Scheme = serverUrl.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";

        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", $"Bearer {token.AccessToken}");
        await socket.ConnectAsync(serverUrl.Uri, stoppingToken).ConfigureAwait(false);
        await SendAsync(socket, MessageEnvelope.Create(MessageType.DeviceHello, new DeviceHelloPayload
        {
            DeviceId = identity.DeviceId,
            ServiceVersion = options.Value.ServiceVersion,
            MachineName = Environment.MachineName,
            OperatingSystem = RuntimeInformation.OSDescription,
        }, timeProvider, identity.DeviceId)).ConfigureAwait(false);

        if ((await MessageFraming.ReceiveAsync(socket, stoppingToken).ConfigureAwait(false))?.Type != MessageType.ServerHello)
        {
            throw new DeskPilotException(ErrorCode.InvalidMessage, "The cloud did not answer DeviceHello with ServerHello.");
        }

        IsCloudConnected = true;
        CloudIssue = "None";
        logger.LogInformation("Cloud link up as device {DeviceId}", identity.DeviceId);

        while (await MessageFraming.ReceiveAsync(socket, stoppingToken).ConfigureAwait(false) is { } message)
        {
            if (message.Type == MessageType.DeviceRevoke)
            {
                logger.LogWarning("Device {DeviceId} was revoked by the cloud", identity.DeviceId);
                credentialStore.Clear();
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "revoked", stoppingToken).ConfigureAwait(false);
                return;
            }

            // Requests run beside the read loop, so a long countdown does not hold up the next one.
            _ = HandleRequestAsync(socket, message, stoppingToken);
        }
    }

    private async Task HandleRequestAsync(WebSocket socket, MessageEnvelope message, CancellationToken stoppingToken)
    {
        try
        {
            switch (message.Type)
            {
                case MessageType.CommandExecute when message.Payload is { } payload:
                    var command = payload.Deserialize(DeskPilotJsonContext.Default.CommandExecutePayload)!;
                    await DispatchAsync(socket, message, MessageType.CommandAccepted, MessageType.CommandCompleted, MessageType.CommandFailed,
                        PrivilegedAction.ForwardCommandToAgent, command.ExecutionId, command.CommandId, command.ExpiresAt, stoppingToken).ConfigureAwait(false);
                    break;

                case MessageType.SystemActionExecute when message.Payload is { } payload:
                    var action = payload.Deserialize(DeskPilotJsonContext.Default.PowerActionRequestPayload)!;
                    await DispatchAsync(socket, message, MessageType.SystemActionAccepted, MessageType.SystemActionCompleted, MessageType.SystemActionFailed,
                        action.Action, action.ExecutionId, null, action.ExpiresAt, stoppingToken).ConfigureAwait(false);
                    break;

                case MessageType.WakeRequest when message.Payload is { } payload:
                    var wake = payload.Deserialize(DeskPilotJsonContext.Default.WakeRequestPayload)!;
                    string? error = null;
                    try
                    {
                        await wakeOnLan.SendAsync(wake.MacAddress, wake.BroadcastAddress, stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        error = ex.Message;
                    }

                    await SendAsync(socket, MessageEnvelope.Create(MessageType.WakeResult, new WakeResultPayload
                    {
                        TargetDeviceId = wake.TargetDeviceId,
                        ExecutionId = wake.ExecutionId,
                        Success = error is null,
                        ErrorMessage = error,
                    }, timeProvider, DeviceId, inReplyTo: message.MessageId)).ConfigureAwait(false);
                    break;

                default:
                    logger.LogDebug("Unhandled cloud message type {Type}", message.Type);
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Cloud request {MessageId} ({Type}) failed", message.MessageId, message.Type);
        }
    }

    private async Task DispatchAsync(
        WebSocket socket,
        MessageEnvelope request,
        MessageType accepted,
        MessageType completed,
        MessageType failed,
        PrivilegedAction action,
        Guid executionId,
        Guid? commandId,
        DateTimeOffset expiresAt,
        CancellationToken stoppingToken)
    {
        await SendAsync(socket, MessageEnvelope.Create(accepted, new CommandAcceptedPayload { ExecutionId = executionId },
            timeProvider, DeviceId, inReplyTo: request.MessageId)).ConfigureAwait(false);

        CommandCompletedPayload result;
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var dispatcher = scope.ServiceProvider.GetRequiredService<PrivilegedActionDispatcher>();
            result = await dispatcher.DispatchAsync(action, executionId, commandId, expiresAt, stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
        {
            result = new CommandCompletedPayload
            {
                ExecutionId = executionId,
                Success = false,
                ErrorCode = ((ex as DeskPilotException)?.Code ?? ErrorCode.Unknown).ToString(),
                ErrorMessage = ex.Message,
            };
        }

        await SendAsync(socket, MessageEnvelope.Create(result.Success ? completed : failed, result,
            timeProvider, DeviceId, inReplyTo: request.MessageId)).ConfigureAwait(false);
    }

    private async Task<DeviceTokenResponse> RequestTokenAsync(DeviceIdentity identity, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync("api/devices/token", new DeviceTokenRequest
        {
            DeviceId = identity.DeviceId,
            DeviceCredential = identity.DeviceCredential,
        }, DeskPilotJsonContext.Default.DeviceTokenRequest, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new DeskPilotException(ErrorCode.Unauthorized, "O servidor recusou a credencial deste PC: é preciso parear de novo.");
        }

        response.EnsureSuccessStatusCode();
        return _token = (await response.Content.ReadFromJsonAsync(DeskPilotJsonContext.Default.DeviceTokenResponse, cancellationToken).ConfigureAwait(false))!;
    }

    /// <summary>
    /// Posts with the last token while it is valid, else with a fresh one.
    /// </summary>
    private async Task PostAsync<T>(DeviceIdentity identity, string path, T body, JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        var token = _token is { } last && last.ExpiresAt > timeProvider.GetUtcNow()
            ? last
            : await RequestTokenAsync(identity, cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, typeInfo),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new DeskPilotException(
                response.StatusCode == HttpStatusCode.Unauthorized ? ErrorCode.Unauthorized : ErrorCode.ServiceUnavailable,
                $"O servidor recusou o envio ({(int)response.StatusCode}).");
        }
    }

    private async Task SendAsync(WebSocket socket, MessageEnvelope envelope)
    {
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await MessageFraming.SendAsync(socket, envelope, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
