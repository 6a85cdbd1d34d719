/*
 * Launches one stored command as an operating system process and waits for it within its timeout.
 * ExecuteAsync checks the enabled flag and asks BuildProcessStart to validate the target and
 * choose the program and arguments. It then starts the process without redirecting output and
 * turns the exit code into a CommandCompletedPayload. Validation, timeout and cancellation surface
 * as exceptions, while a launch failure returns a failed payload.
 */
using System.Diagnostics;
using System.IO;
using DeskPilot.Agent.Data;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Protocol;
using Microsoft.Extensions.Logging;

namespace DeskPilot.Agent.Execution;

public sealed class LocalCommandExecutor
{
    private readonly ILogger<LocalCommandExecutor> _logger;
    private readonly TimeProvider _timeProvider;

    public LocalCommandExecutor(ILogger<LocalCommandExecutor> logger, TimeProvider timeProvider)
    {
        _logger = logger;
        _timeProvider = timeProvider;
    }

    public async Task<CommandCompletedPayload> ExecuteAsync(
        LocalCommandEntity command,
        Guid executionId,
        CancellationToken cancellationToken)
    {
        // Checked before the clock starts, so a disabled command never reaches BuildProcessStart.
        if (!command.Enabled)
        {
            throw new DeskPilotException(ErrorCode.CommandDisabled, $"Command '{command.Name}' is disabled.");
        }

        // Duration counts from here, so it includes validation and process start-up as well as the
        // run itself.
        var started = _timeProvider.GetUtcNow();
        try
        {
            var (file, args) = BuildProcessStart(command);

            _logger.LogInformation(
                "Starting local command {CommandId} type={Type} file={File}",
                command.Id,
                command.Type,
                file);

            // The working directory falls back in order: the given directory, then the target's
            // folder (C:\Tools\run.bat gives C:\Tools), then the current directory when
            // GetDirectoryName returns null, as for a root path. CreateNoWindow is set only for
            // batch and command files, which run under cmd.exe.
            var startInfo = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                WorkingDirectory = (string.IsNullOrWhiteSpace(command.WorkingDirectory)
                    ? Path.GetDirectoryName(command.TargetPath)
                    : command.WorkingDirectory) ?? Environment.CurrentDirectory,
                UseShellExecute = false,
                CreateNoWindow = command.Type is CommandType.BatchFile or CommandType.CommandFile,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
            };

            using var process = Process.Start(startInfo)
                ?? throw new DeskPilotException(ErrorCode.ExecutionFailed, "Process.Start returned null.");

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout is linked with the caller's token. A TimeoutSeconds of 0 or -5 becomes 1
            // second, and the default 60 stays 60.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, command.TimeoutSeconds)));

            try
            {
                await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The timeout or the caller's cancellation reaches here; the latter propagates after
                // the kill. The whole tree is killed because cmd.exe starts child processes. A failed
                // kill is ignored so the timeout error still surfaces.
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // ignore
                }

                cancellationToken.ThrowIfCancellationRequested();
                throw new DeskPilotException(ErrorCode.TimedOut, "Command timed out.");
            }

            var completed = _timeProvider.GetUtcNow();
            // Only exit code 0 counts as success. Exit code 3 yields Success false, ErrorCode
            // "ExecutionFailed" and the message "Process exited with code 3."
            return new CommandCompletedPayload
            {
                ExecutionId = executionId,
                Success = process.ExitCode == 0,
                ExitCode = process.ExitCode,
                DurationMs = (long)(completed - started).TotalMilliseconds,
                ErrorCode = process.ExitCode == 0 ? null : ErrorCode.ExecutionFailed.ToString(),
                ErrorMessage = process.ExitCode == 0
                    ? null
                    : $"Process exited with code {process.ExitCode}.",
            };
        }
        catch (DeskPilotException)
        {
            // Rethrown so validation and timeout codes survive. Other exceptions but the caller's
            // cancellation, such as a missing file, become a failed payload with no exit code.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var completed = _timeProvider.GetUtcNow();
            return new CommandCompletedPayload
            {
                ExecutionId = executionId,
                Success = false,
                DurationMs = (long)(completed - started).TotalMilliseconds,
                ErrorCode = ErrorCode.ExecutionFailed.ToString(),
                ErrorMessage = ex.Message,
            };
        }
    }

    /// <summary>
    /// Validates the target path and maps the command type to a program and an argument string.
    /// Each rejected case throws DeskPilotException, which ExecuteAsync rethrows unchanged.
    /// </summary>
    private static (string file, string args) BuildProcessStart(LocalCommandEntity command)
    {
        if (string.IsNullOrWhiteSpace(command.TargetPath))
        {
            throw new DeskPilotException(ErrorCode.ValidationFailed, "Target path is required.");
        }

        var target = command.TargetPath;
        // Any ".." substring is refused, even inside a file name such as "v1..2.exe".
        if (target.Contains("..", StringComparison.Ordinal))
        {
            throw new DeskPilotException(ErrorCode.PathNotAllowed, "Path traversal is not allowed.");
        }

        // A double quote would break the quoting wrapped around the path for cmd.exe below, so it
        // is refused for every type.
        if (target.Contains('"'))
        {
            throw new DeskPilotException(ErrorCode.ValidationFailed, "Target path contains invalid characters.");
        }

        // Executables run directly, with Arguments passed as stored. Batch and command files run
        // through cmd.exe, where /d skips AutoRun commands and /s strips the outer quote pair so
        // C:\a b\x.bat stays one quoted path; their Arguments are not passed. The other listed
        // types and unknown values throw ValidationFailed.
        return command.Type switch
        {
            CommandType.Executable => (target, command.Arguments ?? string.Empty),
            CommandType.BatchFile or CommandType.CommandFile => ("cmd.exe", $"/d /s /c \"\"{target}\"\""),
            CommandType.OpenFile or CommandType.OpenFolder or CommandType.OpenUrl or CommandType.WindowsAction or CommandType.CommandSequence =>
                throw new DeskPilotException(
                    ErrorCode.ValidationFailed,
                    $"Command type {command.Type} is not enabled. Use Executable or BatchFile."),
            _ => throw new DeskPilotException(ErrorCode.ValidationFailed, $"Unsupported command type {command.Type}."),
        };
    }
}
