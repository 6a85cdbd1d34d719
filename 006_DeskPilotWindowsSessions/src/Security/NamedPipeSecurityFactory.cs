using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DeskPilot.Windows.Security;

/// <summary>
/// Builds the ACL of a session's pipe: its user may read and write; LocalSystem and the
/// Administrators group have full control.
/// </summary>
public static class NamedPipeSecurityFactory
{
    public static PipeSecurity CreateSessionPipeSecurity(string userSid)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }
}
