/*
 * Tests the agent's view model, execution service and executor against a host built per test over
 * a database file in a new temporary directory. The host is created in InitializeAsync and
 * disposed afterwards. Tests add rows directly through AgentDbContext in their own scope, then
 * drive the view model's async commands and assert status texts and stored state. Several rely on
 * Unix programs such as /bin/true, /usr/bin/touch and /bin/sh.
 */
using DeskPilot.Agent;
using DeskPilot.Agent.Data;
using DeskPilot.Agent.Execution;
using DeskPilot.Agent.ViewModels;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Errors;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DeskPilot.Tests;

/// <summary>
/// The agent composed as App composes it (its window aside), its pipe client never started.
/// </summary>
public sealed class AgentTests : IAsyncLifetime
{
    private IHost _host = null!;

    /// <summary>
    /// Each test copies this into a local once, so every step acts on one instance whatever
    /// lifetime the container gives it.
    /// </summary>
    private MainViewModel ViewModel => _host.Services.GetRequiredService<MainViewModel>();

    public async Task InitializeAsync()
    {
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices(s => s.AddDeskPilotAgent(Path.Combine(TestPaths.NewTempDirectory(), "deskpilot.db")))
            .Build();
        await _host.Services.EnsureAgentDatabaseAsync();
    }

    public Task DisposeAsync()
    {
        _host.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task AddCommand_StoresTheCommandAndRefusesAnEmptyNameOrPath()
    {
        var vm = ViewModel;
        // A whitespace-only name is refused with a message; then a valid name with an empty path
        // is refused too, and nothing is stored.
        vm.NewCommandName = "  ";
        await vm.AddCommandCommand.ExecuteAsync(null);
        Assert.Equal("Nome e caminho são obrigatórios.", vm.StatusMessage);
        vm.NewCommandName = "Verdade";
        vm.NewCommandPath = "";
        await vm.AddCommandCommand.ExecuteAsync(null);
        Assert.Empty(vm.Commands);

        // The path has surrounding spaces but the stored TargetPath below has none, so the view
        // model trims it.
        vm.NewCommandPath = " /bin/true ";
        vm.NewCommandType = CommandType.Executable;
        await vm.AddCommandCommand.ExecuteAsync(null);

        var command = Assert.Single(vm.Commands);
        Assert.Equal(("Verdade", "bloco de notas", "/bin/true"), (command.Name, command.RemoteAlias, command.TargetPath));
        Assert.Equal("Comando 'Verdade' cadastrado.", vm.StatusMessage);
    }

    [Fact]
    public async Task ReloadShowsTheStoreSortedByNameAndDeleteRemovesTheSelectedCommand()
    {
        await AddAsync(new LocalCommandEntity { Name = "beta", TargetPath = "/bin/true" });
        await AddAsync(new LocalCommandEntity { Name = "Alfa", TargetPath = "/bin/true" });
        var vm = ViewModel;

        await vm.ReloadCommand.ExecuteAsync(null);
        // beta was stored first, so this order shows the reload sorts by name rather than keeping
        // insertion order.
        Assert.Equal(["Alfa", "beta"], vm.Commands.Select(c => c.Name));
        vm.SelectedCommand = vm.Commands[0];
        await vm.DeleteSelectedCommandCommand.ExecuteAsync(null);

        Assert.Equal(["beta"], vm.Commands.Select(c => c.Name));
        Assert.Equal("Comando removido.", vm.StatusMessage);
        await using var scope = _host.Services.CreateAsyncScope();
        // A fresh scope reads the database itself, confirming the delete reached the store and not
        // only the list.
        Assert.Equal("beta", (await scope.ServiceProvider.GetRequiredService<AgentDbContext>().Commands.SingleAsync()).Name);
    }

    [Fact]
    public async Task TestSelectedCommand_RunsTheProgramAndRecordsItsOutcome()
    {
        var id = await AddAsync(new LocalCommandEntity { Name = "Verdade", TargetPath = "/bin/true" });
        var vm = ViewModel;
        await vm.ReloadCommand.ExecuteAsync(null);
        vm.SelectedCommand = vm.Commands.Single();

        await vm.TestSelectedCommandCommand.ExecuteAsync(null);

        Assert.StartsWith("OK (exit 0,", vm.StatusMessage);
        var history = Assert.Single(vm.History);
        Assert.Equal(("Verdade", "local", true, 0), (history.CommandName, history.Source, history.Success, history.ExitCode));
        // The command is found again after the run, so the list must carry the new LastExecutedAt
        // and LastSuccess.
        var command = vm.Commands.Single(c => c.Id == id);
        Assert.NotNull(command.LastExecutedAt);
        Assert.True(command.LastSuccess);
    }

    [Fact]
    public async Task RemoteRun_IsRefusedWhenDisabledForRemoteUnknownOrExpired()
    {
        var marker = Path.Combine(TestPaths.NewTempDirectory(), "ran");
        // touch would create the marker if the command ran, so its absence below proves none of
        // the refused calls started the program.
        var id = await AddAsync(new LocalCommandEntity
        {
            Name = "Local apenas", TargetPath = "/usr/bin/touch", Arguments = marker, AllowRemoteExecution = false,
        });
        var service = _host.Services.GetRequiredService<CommandExecutionService>();
        var later = DateTimeOffset.UtcNow.AddMinutes(1);

        // later is one minute ahead, so only the third call, whose deadline passed a second ago,
        // counts as expired.
        var disabled = await Assert.ThrowsAsync<DeskPilotException>(() => service.ExecuteByIdAsync(id, Guid.NewGuid(), later, "service"));
        var unknown = await Assert.ThrowsAsync<DeskPilotException>(() => service.ExecuteByIdAsync(Guid.NewGuid(), Guid.NewGuid(), later, "local"));
        var expired = await Assert.ThrowsAsync<DeskPilotException>(() => service.ExecuteByIdAsync(id, Guid.NewGuid(), DateTimeOffset.UtcNow.AddSeconds(-1), "local"));

        Assert.Equal(ErrorCode.CommandDisabled, disabled.Code);
        Assert.Equal(ErrorCode.CommandNotFound, unknown.Code);
        Assert.Equal(ErrorCode.CommandExpired, expired.Code);
        Assert.False(File.Exists(marker));
        await using var scope = _host.Services.CreateAsyncScope();
        Assert.Empty(scope.ServiceProvider.GetRequiredService<AgentDbContext>().History);
    }

    [Fact]
    public async Task Executor_RefusesWhatItMustNotRunAndTurnsAMissingProgramIntoAFailedResult()
    {
        var executor = _host.Services.GetRequiredService<LocalCommandExecutor>();
        // Each case below must throw rather than return a failed result.
        Task<DeskPilotException> Refused(LocalCommandEntity command) =>
            Assert.ThrowsAsync<DeskPilotException>(() => executor.ExecuteAsync(command, Guid.NewGuid(), CancellationToken.None));

        Assert.Equal(ErrorCode.CommandDisabled, (await Refused(new LocalCommandEntity { Name = "x", TargetPath = "/bin/true", Enabled = false })).Code);
        // A path with a .. segment is refused even though it resolves to /bin/true.
        Assert.Equal(ErrorCode.PathNotAllowed, (await Refused(new LocalCommandEntity { Name = "x", TargetPath = "/bin/../bin/true" })).Code);
        Assert.Equal(ErrorCode.ValidationFailed, (await Refused(new LocalCommandEntity { Name = "x", TargetPath = "/bin/\"true" })).Code);
        Assert.Equal(ErrorCode.ValidationFailed, (await Refused(new LocalCommandEntity { Name = "x", TargetPath = "https://example.org", Type = CommandType.OpenUrl })).Code);

        // A missing program does not throw; the executor returns a failed result with no exit code
        // and the ExecutionFailed name as its error code.
        var missing = await executor.ExecuteAsync(new LocalCommandEntity { Name = "x", TargetPath = "/nonexistent/program" }, Guid.NewGuid(), CancellationToken.None);
        Assert.False(missing.Success);
        Assert.Null(missing.ExitCode);
        Assert.Equal(nameof(ErrorCode.ExecutionFailed), missing.ErrorCode);
    }

    [Fact]
    public async Task Executor_KillsACommandThatRunsPastItsTimeout()
    {
        var marker = Path.Combine(TestPaths.NewTempDirectory(), "finished");
        var executor = _host.Services.GetRequiredService<LocalCommandExecutor>();
        // The shell sleeps 2 s before touching the marker while the timeout is 1 s. The test then
        // waits 2.5 s, past the end of that sleep, so an absent marker shows the process was
        // killed and not merely left running.
        var command = new LocalCommandEntity { Name = "lento", TargetPath = "/bin/sh", Arguments = $"-c \"sleep 2; touch {marker}\"", TimeoutSeconds = 1 };

        var ex = await Assert.ThrowsAsync<DeskPilotException>(() => executor.ExecuteAsync(command, Guid.NewGuid(), CancellationToken.None));
        await Task.Delay(TimeSpan.FromSeconds(2.5));

        Assert.Equal(ErrorCode.TimedOut, ex.Code);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task WithNoServiceTheWindowSaysNothingAnswered()
    {
        var vm = ViewModel;

        // No service answers, so each command ends with its own no-answer text. Network
        // registration reports in NetworkInfoStatus instead of StatusMessage.
        await vm.PublishCommandsCommand.ExecuteAsync(null);
        Assert.Equal("Sem resposta ao publicar.", vm.StatusMessage);
        await vm.StartPairingCommand.ExecuteAsync(null);
        Assert.Equal("Sem resposta de pareamento do serviço.", vm.StatusMessage);
        await vm.RegisterNetworkInfoCommand.ExecuteAsync(null);
        Assert.Equal("Sem resposta do serviço.", vm.NetworkInfoStatus);
        await vm.RefreshStatusCommand.ExecuteAsync(null);
        Assert.Equal("Sem resposta do serviço.", vm.StatusMessage);
    }

    private async Task<Guid> AddAsync(LocalCommandEntity command)
    {
        // The id is set before saving, so the caller can find the row again after this scope is
        // disposed.
        command.Id = Guid.NewGuid();
        await using var scope = _host.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
        db.Commands.Add(command);
        await db.SaveChangesAsync();
        return command.Id;
    }
}
