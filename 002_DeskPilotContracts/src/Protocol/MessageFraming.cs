using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Json;
using DeskPilot.Contracts.Errors;

namespace DeskPilot.Contracts.Protocol;

/// <summary>
/// One framing for both pipe ends: a 4-byte little-endian length, then the UTF-8 JSON of the
/// envelope. On the cloud's WebSocket, each text message is one envelope.
/// </summary>
public static class MessageFraming
{
    public const int MaxFrameBytes = 1024 * 1024;

    public static async Task WriteAsync(Stream stream, MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(envelope, DeskPilotJsonContext.Default.MessageEnvelope);
        if (body.Length > MaxFrameBytes)
        {
            throw new DeskPilotException(ErrorCode.InvalidMessage, $"Message of {body.Length} bytes exceeds {MaxFrameBytes}.");
        }

        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the stream ends before a frame starts.
    /// </summary>
    public static async Task<MessageEnvelope?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }

        var length = read == 4 ? BinaryPrimitives.ReadInt32LittleEndian(header) : -1;
        if (length < 0 || length > MaxFrameBytes)
        {
            throw new DeskPilotException(ErrorCode.InvalidMessage, "Invalid message frame header.");
        }

        var body = new byte[length];
        if (await stream.ReadAtLeastAsync(body, length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < length)
        {
            throw new DeskPilotException(ErrorCode.InvalidMessage, "Message frame cut short.");
        }

        try
        {
            return JsonSerializer.Deserialize(body, DeskPilotJsonContext.Default.MessageEnvelope);
        }
        catch (JsonException ex)
        {
            throw new DeskPilotException(ErrorCode.InvalidMessage, "Message frame is not a valid envelope.", ex);
        }
    }

    public static Task SendAsync(WebSocket socket, MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(envelope, DeskPilotJsonContext.Default.MessageEnvelope);
        return socket.SendAsync(body, WebSocketMessageType.Text, true, cancellationToken);
    }

    /// <summary>
    /// Returns null once the socket closes.
    /// </summary>
    public static async Task<MessageEnvelope?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        using var message = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (message.Length > MaxFrameBytes)
            {
                throw new DeskPilotException(ErrorCode.InvalidMessage, $"Message exceeds {MaxFrameBytes} bytes.");
            }

            if (result.EndOfMessage)
            {
                return JsonSerializer.Deserialize(message.ToArray(), DeskPilotJsonContext.Default.MessageEnvelope);
            }
        }
    }
}
