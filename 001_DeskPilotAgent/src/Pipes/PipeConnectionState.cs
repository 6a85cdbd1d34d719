/*
 * States a pipe connection can be in, including authentication and availability failures.
 */
namespace DeskPilot.Agent.Pipes;

public enum PipeConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    AuthenticationError,
    ServiceUnavailable,
}
