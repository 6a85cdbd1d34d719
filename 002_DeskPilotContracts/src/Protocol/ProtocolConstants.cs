/*
 * Shared names and the protocol version number.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Protocol;

public static class ProtocolConstants
{
    public const int ProtocolVersion = 1;

    public const string NamedPipeBaseName = "DeskPilot.Session";

    public const string ServiceName = "DeskPilotService";

    public const string ProductName = "DeskPilot";

    /// <summary>
    /// Builds the local pipe path for a session; for example, session 3 gives
    /// \\.\pipe\DeskPilot.Session-3.
    /// </summary>
    public static string GetSessionPipeName(int sessionId) => $@"\\.\pipe\{NamedPipeBaseName}-{sessionId}";
}
