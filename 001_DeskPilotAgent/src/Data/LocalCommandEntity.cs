/*
 * Stored definition of a runnable command: what to launch, with which arguments and directory,
 * whether it may run at all and whether it may run remotely, its timeout, and the outcome of its
 * latest run.
 */
using DeskPilot.Contracts.Commands;

namespace DeskPilot.Agent.Data;

public sealed class LocalCommandEntity
{
    public Guid Id { get; set; }

    public required string Name { get; set; }

    public string? RemoteAlias { get; set; }

    public string? Description { get; set; }

    public CommandType Type { get; set; }

    public string? TargetPath { get; set; }

    public string? Arguments { get; set; }

    public string? WorkingDirectory { get; set; }

    public bool Enabled { get; set; } = true;

    public bool AllowRemoteExecution { get; set; } = true;

    public bool RequireLocalConfirmation { get; set; }

    /// <summary>
    /// Seconds before LocalCommandExecutor kills the process; values below 1 are raised to 1.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 60;

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    public DateTimeOffset? LastExecutedAt { get; set; }

    public bool? LastSuccess { get; set; }
}
