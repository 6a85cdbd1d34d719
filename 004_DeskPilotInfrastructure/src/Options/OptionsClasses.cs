/*
 * Defines the settings for the service and the agent, each bound from its own configuration
 * section, with attribute limits that AddValidatedOptions enforces at startup; the property
 * initialisers supply defaults when a key is absent.
 */
using System.ComponentModel.DataAnnotations;

namespace DeskPilot.Infrastructure.Options;

public sealed class ServiceOptions
{
    public const string SectionName = "Service";

    [Required]
    [MinLength(1)]
    public string ServiceVersion { get; set; } = "0.1.0";

    /// <summary>
    /// The range is inclusive, 5 to 600 seconds, so a configured 2 fails validation.
    /// </summary>
    [Range(5, 600)]
    public int DefaultPowerDelaySeconds { get; set; } = 30;

    [Range(10, 600)]
    public int DefaultCommandTimeoutSeconds { get; set; } = 60;

    public bool AllowCancelPowerActions { get; set; } = true;
    public bool ShowLocalPowerWarning { get; set; } = true;
    public bool RequirePowerActionApproval { get; set; }

    [Required]
    [MinLength(1)]
    public string ServerUrl { get; set; } = "http://localhost:5080";
}

public sealed class AgentOptions
{
    public const string SectionName = "Agent";

    [Required]
    [MinLength(1)]
    public string AgentVersion { get; set; } = "0.1.8";

    public bool StartWithWindows { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool ConfirmSensitiveCommands { get; set; } = true;

    [Range(10, 600)]
    public int DefaultCommandTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Carries no validation attributes, so an empty value passes startup checks.
    /// </summary>
    public string ServerAddress { get; set; } = "https://localhost:5001";
}
