/*
 * Message types exchanged among agent, service, devices and server: hellos and status, command and
 * system action lifecycle, power actions, pairing, command publishing, wake and network info.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Protocol;

/// <summary>
/// Serialized by name, so the wire value is the member text and reordering members leaves it
/// unchanged.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MessageType>))]
public enum MessageType
{
    AgentHello,

    ServiceHello,

    AgentStatus,

    ServiceStatus,

    ServiceStatusRequest,

    DeviceHello,

    DeviceStatus,

    DeviceHeartbeat,

    CommandAccepted,

    CommandStarted,

    CommandCompleted,

    CommandFailed,

    SystemActionAccepted,

    SystemActionCompleted,

    SystemActionFailed,

    DiagnosticReport,

    ServerHello,

    CommandExecute,

    SystemActionExecute,

    CommandCancel,

    DeviceRevoke,

    ConfigurationUpdated,

    ServerNotice,

    PowerActionRequest,

    PowerActionAccepted,

    PowerActionProgress,

    PowerActionCompleted,

    PowerActionFailed,

    PowerActionCancel,

    PairingStartRequest,

    PairingStatus,

    CommandsPublishRequest,

    CommandsPublishResult,

    WakeRequest,

    WakeResult,

    NetworkInfoRequest,

    NetworkInfoResult,
}
