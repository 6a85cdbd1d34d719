/*
 * States an execution can report, from creation through queueing, dispatch and running to outcomes
 * such as success, failure, expiry, cancellation or rejection.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Execution;

[JsonConverter(typeof(JsonStringEnumConverter<ExecutionState>))]
public enum ExecutionState
{
    Created,

    Queued,

    Dispatched,

    Accepted,

    Running,

    Succeeded,

    Failed,

    Expired,

    Cancelled,

    DeviceOffline,

    AgentUnavailable,

    Rejected,

    Validating,

    AuthRequired,

    Verifying,

    ManualInterventionRequired,

    Unknown,
}
