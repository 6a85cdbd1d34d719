/*
 * Wraps one connected agent's server pipe together with the identity it reported (session id, user
 * SID, name, agent version), and moves framed MessageEnvelope messages both ways through
 * PipeFraming. Sends wait on a one-permit semaphore so concurrent writers cannot interleave
 * frames, while receives take no lock.
 */
using System.IO.Pipes;
using DeskPilot.Contracts.Protocol;

namespace DeskPilot.Service.Pipes;

/// <summary>Connected agent session on service pipe.</summary>
public sealed class AgentSessionConnection : IAsyncDisposable
{
    private readonly NamedPipeServerStream _pipe;
    /// <summary>
    /// One permit, taken before each frame write and released in finally even when the write
    /// throws.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public AgentSessionConnection(NamedPipeServerStream pipe, int sessionId, string userSid, string userName, string agentVersion)
    {
        _pipe = pipe;
        SessionId = sessionId;
        UserSid = userSid;
        UserName = userName;
        AgentVersion = agentVersion;
    }

    public int SessionId { get; }
    public string UserSid { get; }
    public string UserName { get; }
    public string AgentVersion { get; }
    public bool IsConnected => _pipe.IsConnected;

    public async Task SendAsync(MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await PipeFraming.WriteAsync(_pipe, envelope, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock, so only one read should be outstanding at a time, or one frame's bytes could
    /// be split between callers.
    /// </summary>
    public Task<MessageEnvelope> ReceiveAsync(CancellationToken cancellationToken)
    {
        return PipeFraming.ReadAsync(_pipe, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        await _pipe.DisposeAsync().ConfigureAwait(false);
        _writeLock.Dispose();
    }
}
