/*
 * Lets the service's pipe code read and write message envelopes through the shared MessageFraming
 * routines, passing stream, envelope and token straight through and adding no behaviour of its
 * own.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DeskPilot.Contracts.Protocol;

namespace DeskPilot.Service.Pipes;

public static class PipeFraming
{
    public static Task WriteAsync(Stream stream, MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        return MessageFraming.WriteAsync(stream, envelope, cancellationToken);
    }

    public static Task<MessageEnvelope> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        return MessageFraming.ReadAsync(stream, cancellationToken);
    }
}
