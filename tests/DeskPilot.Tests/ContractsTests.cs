/*
 * Checks the wire contracts: MessageFraming writing and reading MessageEnvelope values on a
 * stream, and the JSON shape of envelopes and typed payloads. A FakeTimeProvider fixes the send
 * time so SentAt can be compared exactly after a round trip. Truncated input and an oversized
 * frame length are both expected to fail with ErrorCode.InvalidMessage, while a clean end of
 * stream yields null.
 */
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Protocol;
using Microsoft.Extensions.Time.Testing;
using System.Text.Json;

namespace DeskPilot.Tests;

public class ContractsTests
{
    /// <summary>
    /// Never advanced, so every envelope created here carries the same SentAt.
    /// </summary>
    private static readonly FakeTimeProvider Clock = new(new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero));

    [Fact]
    public async Task Framing_ReadsBackEachEnvelopeThenNullAtEndOfStream()
    {
        using var stream = new MemoryStream();
        var first = MessageEnvelope.Create(MessageType.ServiceStatusRequest, Clock);
        // Built as a reply to the first envelope; inReplyTo should come back as the CorrelationId
        // of the second.
        var second = MessageEnvelope.Create(MessageType.PowerActionCancel, new PowerActionRequestPayload
        {
            ExecutionId = Guid.NewGuid(),
            Action = PrivilegedAction.CancelPendingShutdown,
        }, Clock, inReplyTo: first.MessageId);
        await MessageFraming.WriteAsync(stream, first, CancellationToken.None);
        await MessageFraming.WriteAsync(stream, second, CancellationToken.None);
        // Rewound so both frames are read back in the order they were written.
        stream.Position = 0;

        var readFirst = await MessageFraming.ReadAsync(stream, CancellationToken.None);
        var readSecond = await MessageFraming.ReadAsync(stream, CancellationToken.None);

        Assert.Equal(first.MessageId, readFirst!.MessageId);
        Assert.Equal(MessageType.ServiceStatusRequest, readFirst.Type);
        Assert.Equal(Clock.GetUtcNow(), readFirst.SentAt);
        Assert.Equal(first.MessageId, readSecond!.CorrelationId);
        // A clean end of stream gives null, unlike the cut frames in the next test, which throw.
        Assert.Null(await MessageFraming.ReadAsync(stream, CancellationToken.None));
    }

    [Theory]
    [InlineData(2)]
    [InlineData(10)]
    public async Task Framing_CutFrameThrowsInvalidMessage(int keptBytes)
    {
        using var whole = new MemoryStream();
        await MessageFraming.WriteAsync(whole, MessageEnvelope.Create(MessageType.AgentStatus, Clock), CancellationToken.None);
        // Keeping only the first 2 or 10 bytes ends the stream before a whole frame is read.
        using var cut = new MemoryStream(whole.ToArray()[..keptBytes]);

        var ex = await Assert.ThrowsAsync<DeskPilotException>(() => MessageFraming.ReadAsync(cut, CancellationToken.None));
        Assert.Equal(ErrorCode.InvalidMessage, ex.Code);
    }

    [Fact]
    public async Task Framing_OversizedLengthThrowsInvalidMessage()
    {
        // The stream holds nothing but the bytes of a length one past MaxFrameBytes, so it must be
        // refused from the length alone.
        using var stream = new MemoryStream(BitConverter.GetBytes(MessageFraming.MaxFrameBytes + 1));

        var ex = await Assert.ThrowsAsync<DeskPilotException>(() => MessageFraming.ReadAsync(stream, CancellationToken.None));
        Assert.Equal(ErrorCode.InvalidMessage, ex.Code);
    }

    [Fact]
    public void Create_PayloadReadsBackAsItsTypeWithEnumsByName()
    {
        var executionId = Guid.NewGuid();
        var envelope = MessageEnvelope.Create(MessageType.PowerActionAccepted, new PowerCountdownStartedPayload
        {
            ExecutionId = executionId,
            Action = PrivilegedAction.RestartComputer,
            DelaySeconds = 30,
        }, Clock);

        // Serialized through the generated context so the assertions see exactly what goes on the
        // wire, including enums written by name.
        var json = JsonSerializer.Serialize(envelope, DeskPilotJsonContext.Default.MessageEnvelope);
        // The payload is carried as JSON inside the envelope and read back into its concrete type.
        var payload = envelope.Payload!.Value.Deserialize(DeskPilotJsonContext.Default.PowerCountdownStartedPayload)!;

        Assert.Contains("\"type\":\"PowerActionAccepted\"", json);
        Assert.Contains("\"action\":\"RestartComputer\"", json);
        Assert.Equal(executionId, payload.ExecutionId);
        Assert.Equal(30, payload.DelaySeconds);
    }
}
