/*
 * Maps each supported PrivilegedAction to a shutdown.exe or rundll32.exe command line and runs it
 * with no window, blocking until it exits. A program that does not start, or a nonzero exit code,
 * becomes a PowerActionFailed DeskPilotException.
 */
using System.Diagnostics;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;

namespace DeskPilot.Windows.Power;

/// <summary>
/// Runs power actions through Windows' own shutdown.exe and rundll32.exe, waiting for each.
/// </summary>
public static class PowerManager
{
    /// <summary>
    /// shutdown.exe /a exits with ERROR_SHUTDOWN_NOT_IN_PROGRESS when nothing is pending.
    /// </summary>
    private const int ShutdownNotInProgress = 1116;

    public static void Execute(PrivilegedAction action, int delaySeconds)
    {
        // Only restart and shutdown use delaySeconds; RestartComputer with 30, for example, runs
        // shutdown.exe /r /t 30. Hibernate, lock and suspend ignore the delay.
        var (file, arguments) = action switch
        {
            PrivilegedAction.RestartComputer => ("shutdown.exe", $"/r /t {delaySeconds}"),
            PrivilegedAction.ShutdownComputer => ("shutdown.exe", $"/s /t {delaySeconds}"),
            PrivilegedAction.HibernateComputer => ("shutdown.exe", "/h"),
            PrivilegedAction.LockWorkstation => ("rundll32.exe", "user32.dll,LockWorkStation"),
            PrivilegedAction.SuspendComputer => ("rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0"),
            _ => throw new DeskPilotException(ErrorCode.PowerActionFailed, $"Power action {action} is not supported."),
        };

        var exitCode = Run(file, arguments);
        if (exitCode != 0)
        {
            throw new DeskPilotException(ErrorCode.PowerActionFailed, $"{file} {arguments} exited with code {exitCode}.");
        }
    }

    public static void CancelShutdown()
    {
        var exitCode = Run("shutdown.exe", "/a");
        // Both a cancelled shutdown and none pending count as success, so calling this twice does
        // not throw.
        if (exitCode is not 0 and not ShutdownNotInProgress)
        {
            throw new DeskPilotException(ErrorCode.PowerActionFailed, $"shutdown.exe /a exited with code {exitCode}.");
        }
    }

    private static int Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new DeskPilotException(ErrorCode.PowerActionFailed, $"{file} did not start.");
        // WaitForExit has no timeout, so the calling thread is held until the program ends.
        process.WaitForExit();
        return process.ExitCode;
    }
}
