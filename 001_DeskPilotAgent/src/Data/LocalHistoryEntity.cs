/*
 * One record per execution, written by CommandExecutionService with the command's name and source
 * copied in beside its Id.
 */
namespace DeskPilot.Agent.Data;

public sealed class LocalHistoryEntity
{
    public Guid Id { get; set; }

    public Guid? ExecutionId { get; set; }

    public Guid? CommandId { get; set; }

    public required string CommandName { get; set; }

    public required string Source { get; set; }

    /// <summary>
    /// Derived by subtracting DurationMs from the time the record is built.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset FinishedAt { get; set; }

    public bool Success { get; set; }

    public int? ExitCode { get; set; }

    public long DurationMs { get; set; }

    public string? ErrorMessage { get; set; }
}
