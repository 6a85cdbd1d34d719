using System.Collections.Concurrent;
using System.Net.WebSockets;
using DeskPilot.Contracts.Protocol;

namespace DeskPilot.CloudStandIn;

/// <summary>
/// Stand-in for the cloud server: a paired device, what it published, and its socket.
/// </summary>
public sealed class CloudDevice
{
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<MessageEnvelope>> _pending = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private WebSocket? _socket;

    public required Guid DeviceId { get; init; }
    public required string Credential { get; init; }
    public string? AccountEmail { get; init; }
    public bool Revoked { get; set; }
    public List<PublishCommandItem> Commands { get; set; } = [];
    public DeviceNetworkInfoPayload? Network { get; set; }
    public bool Connected => _socket is { State: WebSocketState.Open };

    /// <summary>
    /// Keeps the socket until it closes, handing each answer to the request it correlates to.
    /// </summary>
    public async Task RunSocketAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        _socket = socket;
        try
        {
            while (await MessageFraming.ReceiveAsync(socket, cancellationToken) is { } message)
            {
                // Accepted is an interim answer; the request waits for the final one.
                if (message.CorrelationId is { } id
                    && message.Type is not (MessageType.CommandAccepted or MessageType.SystemActionAccepted)
                    && _pending.TryRemove(id, out var waiter))
                {
                    waiter.TrySetResult(message);
                }
            }
        }
        catch (WebSocketException)
        {
            // the device dropped
        }
        finally
        {
            Interlocked.CompareExchange(ref _socket, null, socket);
        }
    }

    public async Task SendAsync(WebSocket socket, MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await MessageFraming.SendAsync(socket, envelope, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Sends the envelope without waiting for an answer; nothing when the device is not connected.
    /// </summary>
    public Task NotifyAsync(MessageEnvelope envelope, CancellationToken cancellationToken) =>
        _socket is { State: WebSocketState.Open } socket ? SendAsync(socket, envelope, cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Sends the envelope and waits for the device's final answer; null when the device is not
    /// connected or does not answer by the deadline.
    /// </summary>
    public async Task<MessageEnvelope?> RequestAsync(MessageEnvelope envelope, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_socket is not { State: WebSocketState.Open } socket)
        {
            return null;
        }

        var waiter = new TaskCompletionSource<MessageEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[envelope.MessageId] = waiter;
        try
        {
            await SendAsync(socket, envelope, cancellationToken);
            return await waiter.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (Exception ex) when (ex is TimeoutException or WebSocketException)
        {
            return null;
        }
        finally
        {
            _pending.TryRemove(envelope.MessageId, out _);
        }
    }
}
