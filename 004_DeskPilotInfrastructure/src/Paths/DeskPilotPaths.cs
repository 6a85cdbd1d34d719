/*
 * Builds DeskPilot's storage locations: machine-wide folders under the common application data
 * root for the service, and per-user folders under local application data for the agent.
 */
namespace DeskPilot.Infrastructure.Paths;

public static class DeskPilotPaths
{
    /// <summary>
    /// Recomputed on every access, so each call reads the special folder again.
    /// </summary>
    public static string ProgramDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DeskPilot");

    public static string LocalAppDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DeskPilot");

    public static string ServiceLogsDirectory => Path.Combine(ProgramDataRoot, "Logs");
    public static string AgentLogsDirectory => Path.Combine(LocalAppDataRoot, "Logs");
    public static string ServiceDatabasePath => Path.Combine(ProgramDataRoot, "service.db");
    public static string AgentDatabasePath => Path.Combine(LocalAppDataRoot, "deskpilot.db");
    public static string SecurityDirectory => Path.Combine(ProgramDataRoot, "Security");

    /// <summary>
    /// Directory.CreateDirectory also creates missing parents and does nothing for existing
    /// folders; the database files are not created here.
    /// </summary>
    public static void EnsureServiceDirectories()
    {
        Directory.CreateDirectory(ProgramDataRoot);
        Directory.CreateDirectory(ServiceLogsDirectory);
        Directory.CreateDirectory(SecurityDirectory);
    }

    public static void EnsureAgentDirectories()
    {
        Directory.CreateDirectory(LocalAppDataRoot);
        Directory.CreateDirectory(AgentLogsDirectory);
    }
}
