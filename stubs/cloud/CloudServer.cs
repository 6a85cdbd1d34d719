using System.Text.Json;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Protocol;

namespace DeskPilot.CloudStandIn;

/// <summary>
/// Stand-in for the cloud server: the calls of shared/cloud-protocol.md, over CloudState.
/// </summary>
public static class CloudServer
{
    /// <summary>
    /// How long a request sent to a device may wait for its answer.
    /// </summary>
    public static readonly TimeSpan RequestLifetime = TimeSpan.FromSeconds(60);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<CloudState>();
        var app = builder.Build();
        app.UseWebSockets();
        var json = DeskPilotJsonContext.Default;

        app.MapPost("/api/pairing/start", async (HttpRequest http, CloudState state) =>
        {
            await http.ReadFromJsonAsync(json.PairingStartRequest);
            var pairing = state.StartPairing();
            return Results.Json(new PairingStartResponse { PairingId = pairing.PairingId, Code = pairing.Code, ExpiresAt = pairing.ExpiresAt }, json.PairingStartResponse);
        });

        app.MapPost("/api/pairing/confirm", async (HttpRequest http, string? account, CloudState state) =>
        {
            var request = await http.ReadFromJsonAsync(json.PairingConfirmRequest);
            return string.IsNullOrWhiteSpace(account) || request is null
                ? Results.BadRequest()
                : Results.StatusCode(state.ConfirmPairing(request.Code, account));
        });

        app.MapPost("/api/pairing/exchange", async (HttpRequest http, CloudState state) =>
        {
            var (status, response) = state.Exchange((await http.ReadFromJsonAsync(json.PairingExchangeRequest))!);
            return response is null ? Results.StatusCode(status) : Results.Json(response, json.PairingExchangeResponse);
        });

        app.MapPost("/api/devices/token", async (HttpRequest http, CloudState state) =>
        {
            var token = state.RequestToken((await http.ReadFromJsonAsync(json.DeviceTokenRequest))!);
            return token is null ? Results.Unauthorized() : Results.Json(token, json.DeviceTokenResponse);
        });

        app.MapPost("/api/devices/commands", async (HttpRequest http, CloudState state) =>
        {
            if (state.Authenticate(http) is not { } device)
            {
                return Results.Unauthorized();
            }

            device.Commands = (await http.ReadFromJsonAsync(json.CommandsPublishRequestPayload))!.Commands;
            return Results.Json(new CommandsPublishResultPayload { Success = true, PublishedCount = device.Commands.Count }, json.CommandsPublishResultPayload);
        });

        app.MapPost("/api/devices/network", async (HttpRequest http, CloudState state) =>
        {
            if (state.Authenticate(http) is not { } device)
            {
                return Results.Unauthorized();
            }

            device.Network = await http.ReadFromJsonAsync(json.DeviceNetworkInfoPayload);
            return Results.NoContent();
        });

        app.MapGet("/api/devices/socket", async (HttpContext http, CloudState state) =>
        {
            if (state.Authenticate(http.Request) is not { } device)
            {
                return Results.Unauthorized();
            }

            if (!http.WebSockets.IsWebSocketRequest)
            {
                return Results.BadRequest();
            }

            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            var hello = await MessageFraming.ReceiveAsync(socket, http.RequestAborted);
            if (hello?.Type != MessageType.DeviceHello
                || hello.Payload?.Deserialize(json.DeviceHelloPayload)?.DeviceId != device.DeviceId)
            {
                return Results.Empty;
            }

            await device.SendAsync(socket, MessageEnvelope.Create(MessageType.ServerHello, new ServerHelloPayload
            {
                ServerVersion = "stand-in",
                ServerUtcNow = state.UtcNow,
            }, TimeProvider.System, device.DeviceId, inReplyTo: hello.MessageId), http.RequestAborted);
            await device.RunSocketAsync(socket, http.RequestAborted);
            return Results.Empty;
        });

        app.MapGet("/api/devices/{id:guid}", (Guid id, CloudState state) =>
            state.FindDevice(id) is { } device
                ? Results.Ok(new { device.DeviceId, device.AccountEmail, device.Connected, device.Revoked, device.Commands, device.Network })
                : Results.NotFound());

        app.MapPost("/api/devices/{id:guid}/execute/{commandId:guid}", (Guid id, Guid commandId, CloudState state, CancellationToken ct) =>
            SendAndWaitAsync(state, id, MessageType.CommandExecute, new CommandExecutePayload
            {
                ExecutionId = Guid.CreateVersion7(),
                CommandId = commandId,
                RequestedAt = state.UtcNow,
                ExpiresAt = state.UtcNow + RequestLifetime,
                Source = "cloud",
            }, ct));

        app.MapPost("/api/devices/{id:guid}/actions/{action}", (Guid id, string action, CloudState state, CancellationToken ct) =>
            !Enum.TryParse<PrivilegedAction>(action, out var parsed)
                ? Task.FromResult(Results.BadRequest())
                : SendAndWaitAsync(state, id, MessageType.SystemActionExecute, new PowerActionRequestPayload
                {
                    ExecutionId = Guid.CreateVersion7(),
                    Action = parsed,
                    RequestedAt = state.UtcNow,
                    ExpiresAt = state.UtcNow + RequestLifetime,
                }, ct));

        app.MapPost("/api/devices/{id:guid}/wake/{targetId:guid}", (Guid id, Guid targetId, string? broadcast, CloudState state, CancellationToken ct) =>
            string.IsNullOrWhiteSpace(broadcast) || state.FindDevice(targetId)?.Network?.MacAddress is not { } mac
                ? Task.FromResult(Results.BadRequest())
                : SendAndWaitAsync(state, id, MessageType.WakeRequest, new WakeRequestPayload
                {
                    TargetDeviceId = targetId,
                    MacAddress = mac,
                    BroadcastAddress = broadcast,
                    ExecutionId = Guid.CreateVersion7(),
                }, ct));

        app.MapPost("/api/devices/{id:guid}/revoke", async (Guid id, CloudState state, CancellationToken ct) =>
        {
            if (state.FindDevice(id) is not { } device)
            {
                return Results.NotFound();
            }

            device.Revoked = true;
            // The device answers a revoke by closing its socket, so no answer is awaited.
            await device.NotifyAsync(MessageEnvelope.Create(MessageType.DeviceRevoke, TimeProvider.System, id), ct);
            return Results.NoContent();
        });

        return app;
    }

    /// <summary>
    /// The device's answer envelope; 404 for an unknown device, 409 when it is not connected, 504
    /// when it does not answer in time.
    /// </summary>
    private static async Task<IResult> SendAndWaitAsync<T>(CloudState state, Guid deviceId, MessageType type, T payload, CancellationToken ct)
    {
        if (state.FindDevice(deviceId) is not { } device)
        {
            return Results.NotFound();
        }

        if (!device.Connected)
        {
            return Results.Conflict();
        }

        var answer = await device.RequestAsync(MessageEnvelope.Create(type, payload, TimeProvider.System, deviceId), RequestLifetime, ct);
        return answer is null
            ? Results.StatusCode(StatusCodes.Status504GatewayTimeout)
            : Results.Json(answer, DeskPilotJsonContext.Default.MessageEnvelope);
    }
}
