/*
 * Error codes for message and version checks, authorization, command lifecycle, agent and service
 * availability, pipe access, privileged and power actions, and execution outcomes.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Errors;
/// <summary>
/// JSON holds member names, so renaming a member changes its wire value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ErrorCode>))]
public enum ErrorCode
{
    Unknown,

    InvalidMessage,

    ProtocolVersionMismatch,

    Unauthorized,

    DeviceRevoked,

    TokenExpired,

    TokenRevoked,

    CommandNotFound,

    CommandDisabled,

    CommandExpired,

    DuplicateExecution,

    InvalidStateTransition,

    AgentUnavailable,

    ServiceUnavailable,

    PipeHandshakeFailed,

    PipeAccessDenied,

    PrivilegedActionDenied,

    PowerActionFailed,

    ProcessStartFailed,

    PathNotAllowed,

    ValidationFailed,

    Cancelled,

    TimedOut,

    ExecutionFailed,
}
