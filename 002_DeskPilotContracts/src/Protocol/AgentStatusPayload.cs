/*
 * Agent status report with version, session id, user name and command readiness; version and user
 * name are required.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Protocol;

public sealed class AgentStatusPayload
{
    public required string AgentVersion { get; init; }

    public int SessionId { get; init; }

    public required string UserName { get; init; }

    public bool ReadyForCommands { get; init; }
}
