/*
 * Enumerates the local machine's sessions with WTSEnumerateSessionsW and keeps those with a
 * non-empty user name. For each kept session it reads the domain, resolves the account's SID and
 * records whether the session is active. Every native buffer from the WTS calls is freed in a
 * finally block, and a failed enumeration throws a Win32Exception carrying the last error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DeskPilot.Windows.Sessions;

/// <summary>
/// Lists the Windows sessions that have a signed-in user, through the WTS API.
/// </summary>
public static class SessionEnumerator
{
    /// <summary>
    /// Native WTS enumeration values passed as plain ints: the active connect state and the
    /// user-name and domain-name info classes.
    /// </summary>
    private const int WtsActive = 0;
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    public static IReadOnlyList<WindowsSessionInfo> GetInteractiveSessions()
    {
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var buffer, out var count))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        var sessions = new List<WindowsSessionInfo>();
        try
        {
            // Entries sit back to back, so entry i starts i times size bytes into the buffer. In a
            // 64-bit process the struct takes 24 bytes (int, padding, pointer, int, padding), so
            // entry 2 starts 48 bytes in.
            var size = Marshal.SizeOf<WtsSessionInfo>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WtsSessionInfo>(buffer + (i * size));
                var userName = QuerySessionString(info.SessionId, WtsUserName);
                // Sessions with no user name, and sessions whose query fails, are skipped.
                if (string.IsNullOrEmpty(userName))
                {
                    continue;
                }

                var domainName = QuerySessionString(info.SessionId, WtsDomainName);
                sessions.Add(new WindowsSessionInfo(
                    info.SessionId,
                    userName,
                    domainName,
                    ResolveSid(domainName, userName),
                    info.State == WtsActive));
            }
        }
        finally
        {
            WTSFreeMemory(buffer);
        }

        return sessions;
    }

    public static int GetCurrentSessionId() => System.Diagnostics.Process.GetCurrentProcess().SessionId;

    private static string QuerySessionString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
        {
            // A failed query is not an error; the caller reads empty as no user or no domain.
            return string.Empty;
        }

        try
        {
            return Marshal.PtrToStringUni(buffer) ?? string.Empty;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// Empty when the account cannot be resolved; the pipe host then skips the session.
    /// </summary>
    private static string ResolveSid(string domainName, string userName)
    {
        try
        {
            // Without a domain only the bare user name is looked up.
            var account = string.IsNullOrEmpty(domainName) ? new NTAccount(userName) : new NTAccount(domainName, userName);
            return account.Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (SystemException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Field order and sequential layout must match the native WTS_SESSION_INFOW for PtrToStructure
    /// to read each entry correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
