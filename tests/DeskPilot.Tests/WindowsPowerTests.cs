/*
 * Checks that PowerManager turns each action into the Windows program and arguments it runs, as
 * read back from the power log, and that an action it does not run throws PowerActionFailed
 * without running anything.
 */
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using DeskPilot.Windows.Power;

namespace DeskPilot.Tests;

[Collection("Power")]
public class WindowsPowerTests
{
    [Fact]
    public void PowerManager_RunsWindowsProgramsWithTheirArguments()
    {
        var log = TestPaths.UsePowerLog();

        // The delay becomes the /t argument, so 30 gives "/t 30".
        PowerManager.Execute(PrivilegedAction.RestartComputer, 30);
        PowerManager.Execute(PrivilegedAction.LockWorkstation, 0);
        PowerManager.CancelShutdown();

        Assert.Equal(
            ["shutdown.exe /r /t 30", "rundll32.exe user32.dll,LockWorkStation", "shutdown.exe /a"],
            TestPaths.ReadPowerLog(log));
    }

    [Fact]
    public void PowerManager_ActionItDoesNotRunThrowsWithoutRunningAnything()
    {
        var log = TestPaths.UsePowerLog();

        // GetPowerStatus is not a runnable power action, so it throws and logs nothing.
        var ex = Assert.Throws<DeskPilotException>(() => PowerManager.Execute(PrivilegedAction.GetPowerStatus, 0));

        Assert.Equal(ErrorCode.PowerActionFailed, ex.Code);
        Assert.Empty(TestPaths.ReadPowerLog(log));
    }
}
