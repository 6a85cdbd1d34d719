/*
 * Runs a stored command by Id and records the outcome. ExecuteByIdAsync checks expiry, loads the
 * command in its own service scope and enforces the remote-execution flag. It then hands the
 * entity to LocalCommandExecutor, stamps the command's last-run fields and adds a history row,
 * saving both in one SaveChanges call.
 */
using DeskPilot.Agent.Data;
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Core.Execution;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DeskPilot.Agent.Execution;

public sealed class CommandExecutionService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly LocalCommandExecutor _executor;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<CommandExecutionService> _logger;

    public CommandExecutionService(
        IServiceScopeFactory scopeFactory,
        LocalCommandExecutor executor,
        TimeProvider timeProvider,
        ILogger<CommandExecutionService> logger)
    {
        _scopeFactory = scopeFactory;
        _executor = executor;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<CommandCompletedPayload> ExecuteByIdAsync(
        Guid commandId,
        Guid executionId,
        DateTimeOffset expiresAt,
        string source,
        CancellationToken cancellationToken = default)
    {
        // Runs before any scope is created or query is made, so an expired request touches no
        // data.
        ExecutionExpiration.ThrowIfExpired(expiresAt, _timeProvider);

        // Each call gets its own scope and DbContext, and both are disposed when the method
        // returns.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

        var command = await db.Commands
            .FirstOrDefaultAsync(c => c.Id == commandId, cancellationToken)
            .ConfigureAwait(false);

        if (command is null)
        {
            throw new DeskPilotException(ErrorCode.CommandNotFound, $"Command {commandId} not found locally.");
        }

        // Exact, case-sensitive match: any source other than "local", such as "Local" or "remote",
        // is treated as remote.
        if (source != "local" && !command.AllowRemoteExecution)
        {
            throw new DeskPilotException(ErrorCode.CommandDisabled, "Remote execution is disabled for this command.");
        }

        // If the executor throws (disabled, validation, timeout or cancellation), nothing below
        // runs. No history row is written and LastExecutedAt stays unchanged.
        var result = await _executor.ExecuteAsync(command, executionId, cancellationToken).ConfigureAwait(false);

        command.LastExecutedAt = _timeProvider.GetUtcNow();
        command.LastSuccess = result.Success;
        // StartedAt is back-computed: if the clock reads 12:00:05.000 and DurationMs is 3000, it
        // becomes 12:00:02.000. Each GetUtcNow call is a separate read of the clock.
        db.History.Add(new LocalHistoryEntity
        {
            Id = Guid.CreateVersion7(),
            ExecutionId = executionId,
            CommandId = command.Id,
            CommandName = command.Name,
            Source = source,
            StartedAt = _timeProvider.GetUtcNow().AddMilliseconds(-result.DurationMs),
            FinishedAt = _timeProvider.GetUtcNow(),
            Success = result.Success,
            ExitCode = result.ExitCode,
            DurationMs = result.DurationMs,
            ErrorMessage = result.ErrorMessage,
        });
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Command {Name} execution {ExecutionId} success={Success}",
            command.Name,
            executionId,
            result.Success);

        return result;
    }
}
