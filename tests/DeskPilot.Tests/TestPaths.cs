namespace DeskPilot.Tests;

/// <summary>
/// Temp folders for a test, and the stand-ins of stubs/bin in place of Windows' power programs.
/// </summary>
internal static class TestPaths
{
    public static string NewTempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "deskpilot-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Puts stubs/bin first on PATH and points DESKPILOT_POWER_LOG at a fresh file, whose path it
    /// returns. Tests that call it share the "Power" collection, so they never run at once.
    /// </summary>
    public static string UsePowerLog()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DeskPilot.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var stubs = Path.Combine(root, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        if (!path.StartsWith(stubs + Path.PathSeparator, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }

        var log = Path.Combine(NewTempDirectory(), "power.log");
        Environment.SetEnvironmentVariable("DESKPILOT_POWER_LOG", log);
        return log;
    }

    public static string[] ReadPowerLog(string log) => File.Exists(log) ? File.ReadAllLines(log) : [];
}
