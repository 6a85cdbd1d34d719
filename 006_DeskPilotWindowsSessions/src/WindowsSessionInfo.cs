namespace DeskPilot.Windows.Sessions;

/// <summary>
/// Describes a Windows session: its id, the signed-in user and whether it is active.
/// </summary>
public sealed record WindowsSessionInfo(int SessionId, string UserName, string DomainName, string UserSid, bool IsActive);
