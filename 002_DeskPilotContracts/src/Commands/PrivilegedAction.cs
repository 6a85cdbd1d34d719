/*
 * Enumerates the action names that can be requested: power control, session queries, forwarding to
 * an agent, lock, logoff, URL and allowlisted launches, and account creation.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Commands;

[JsonConverter(typeof(JsonStringEnumConverter<PrivilegedAction>))]
public enum PrivilegedAction
{
    RestartComputer,

    ShutdownComputer,

    SuspendComputer,

    HibernateComputer,

    CancelPendingShutdown,

    GetPowerStatus,

    GetInteractiveSessions,

    ForwardCommandToAgent,

    LockWorkstation,

    Logoff,

    OpenUrl,

    RunAllowlistedExecutable,

    OpenAllowlistedPath,

    CreateAgentWindowsAccount,
}
