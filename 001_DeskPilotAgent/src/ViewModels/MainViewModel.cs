/*
 * Backs the agent's WPF window with the commands and execution history stored on this PC, and
 * sends status, pairing, publishing, network and restart requests to the background service over
 * the pipe client. Each database operation opens its own async scope, so no DbContext outlives a
 * single command. Pipe events can arrive off the UI thread, so they are marshalled onto the
 * dispatcher before they touch bound properties. Service-status and pairing payloads both feed
 * CloudIssue, CloudStatus and PairedAccountEmail, and PairedAccountText and OverviewHint are
 * computed from those three. InitializeAsync should be awaited after construction to fill the
 * lists and read the first status.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeskPilot.Agent.Data;
using DeskPilot.Agent.Pipes;
using DeskPilot.Infrastructure.Options;
using DeskPilot.Agent.Execution;
using DeskPilot.Contracts.Commands;
using DeskPilot.Contracts.Protocol;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DeskPilot.Agent.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Used to create a short-lived scope per operation, so each AgentDbContext is disposed when
    /// that operation ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ServicePipeClient _pipeClient;
    private readonly CommandExecutionService _executionService;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Bound to the UI and refilled wholesale by ReloadAsync rather than updated item by item.
    /// </summary>
    public ObservableCollection<LocalCommandEntity> Commands { get; } = new();
    public ObservableCollection<LocalHistoryEntity> History { get; } = new();

    /// <summary>
    /// Also chooses the file filter that BrowseTarget offers.
    /// </summary>
    [ObservableProperty] private CommandType _newCommandType;
    [ObservableProperty] private LocalCommandEntity? _selectedCommand;

    /// <summary>
    /// Set when a restart is scheduled here or when the service reports power progress, and read by
    /// CancelRestartAsync as the execution to cancel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingRestart))]
    [NotifyPropertyChangedFor(nameof(OverviewHint))]
    private Guid? _pendingPowerExecutionId;

    [ObservableProperty] private string _machineName = string.Empty;
    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private string _agentVersion = string.Empty;

    /// <summary>
    /// Holds the display text from FormatLocalServiceState, not the enum; OverviewHint reads
    /// IsConnected, so this notification only makes the hint refresh alongside it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OverviewHint))]
    private string _connectionState = "Disconnected";

    /// <summary>
    /// Filled from FormatServiceStatus, e.g. "v1.2 | cloud=on | agentes=3", or "Sem dados" when no
    /// status was received.
    /// </summary>
    [ObservableProperty] private string _serviceStatusText = "Desconhecido";
    [ObservableProperty] private string _statusMessage = string.Empty;

    // New command form
    [ObservableProperty] private string _newCommandName = "Abrir Bloco de Notas";
    /// <summary>
    /// Form defaults prefill the add-command fields.
    /// </summary>
    [ObservableProperty] private string _newCommandAlias = "bloco de notas";
    [ObservableProperty] private string _newCommandPath = @"C:\Windows\System32\notepad.exe";

    // Pairing / cloud
    [ObservableProperty] private string _pairingCode = "—";
    [ObservableProperty] private string _pairingInfo = "Não pareado.";

    /// <summary>
    /// Holds one of the four strings FormatCloudStatus returns; PairedAccountText and OverviewHint
    /// compare against these exact literals, so wording changes must be made in all three places.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OverviewHint))]
    private string _cloudStatus = "Não pareado";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PairedAccountText))]
    [NotifyPropertyChangedFor(nameof(OverviewHint))]
    private string _pairedAccountEmail = string.Empty;

    /// <summary>
    /// Service issue code, with "None" substituted when the service sends null; "NeedsRepairing"
    /// and "Unavailable" are matched case-insensitively elsewhere.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PairedAccountText))]
    [NotifyPropertyChangedFor(nameof(OverviewHint))]
    private string _cloudIssue = "None";

    // Network (MAC)
    [ObservableProperty] private string _detectedMacAddress = "—";
    /// <summary>
    /// The MAC fields change only in RegisterNetworkInfoAsync.
    /// </summary>
    [ObservableProperty] private string _networkInfoStatus = "MAC ainda não detectado.";

    public MainViewModel(
        IServiceScopeFactory scopeFactory,
        ServicePipeClient pipeClient,
        CommandExecutionService executionService,
        TimeProvider timeProvider,
        IOptions<AgentOptions> options)
    {
        _scopeFactory = scopeFactory;
        _pipeClient = pipeClient;
        _executionService = executionService;
        _timeProvider = timeProvider;

        // Handlers Invoke synchronously on the WPF dispatcher; if Application.Current is null the
        // update is skipped. IsConnected and OverviewHint are computed, so their change
        // notifications are raised by hand.
        _pipeClient.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            ConnectionState = FormatLocalServiceState(_pipeClient.State);
            ServiceStatusText = FormatServiceStatus(_pipeClient.LastServiceStatus);
            ApplyServiceStatus(_pipeClient.LastServiceStatus);
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(OverviewHint));
        });
        _pipeClient.Notice += (_, message) => System.Windows.Application.Current?.Dispatcher.Invoke(() => StatusMessage = message);
        // Adopts the service's execution id, so a restart this window did not schedule can still
        // be cancelled from here.
        _pipeClient.PowerProgress += (_, progress) => System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            StatusMessage = $"{progress.Action}: {progress.RemainingSeconds}s restantes";
            PendingPowerExecutionId = progress.ExecutionId;
            OnPropertyChanged(nameof(HasPendingRestart));
            OnPropertyChanged(nameof(OverviewHint));
        });
        _pipeClient.PairingStatusChanged += (_, pairing) => System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyPairingStatus(pairing);
        });

        // Read once at construction; these do not change while the window is open.
        MachineName = Environment.MachineName;
        UserName = Environment.UserName;
        AgentVersion = options.Value.AgentVersion;
        // Status text stays "Desconhecido" until a refresh or a state event replaces it.
        ConnectionState = FormatLocalServiceState(pipeClient.State);
    }

    /// <summary>
    /// Read live from the pipe client with no backing field, so the UI learns of changes only when
    /// code raises this name.
    /// </summary>
    public bool IsConnected => _pipeClient.State == PipeConnectionState.Connected;

    public bool HasPendingRestart => PendingPowerExecutionId is not null;

    /// <summary>
    /// Precedence: a known email wins, then an expired link, then "not paired", else "not yet
    /// identified". Example: empty email with CloudIssue "NeedsRepairing" gives "Conta: vínculo
    /// expirado".
    /// </summary>
    public string PairedAccountText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(PairedAccountEmail))
            {
                return $"Conta: {PairedAccountEmail}";
            }

            if (string.Equals(CloudIssue, "NeedsRepairing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(CloudStatus, "Vínculo expirado", StringComparison.OrdinalIgnoreCase))
            {
                return "Conta: vínculo expirado";
            }

            if (string.Equals(CloudStatus, "Não pareado", StringComparison.OrdinalIgnoreCase))
            {
                return "Conta: nenhuma";
            }

            return "Conta: ainda não identificada";
        }
    }

    /// <summary>
    /// The local pipe connection is checked first, so while disconnected the hint ignores cloud
    /// state; then Online, expired link, unavailable, and finally the pairing prompt. Example:
    /// connected with CloudStatus "Indisponível no momento" gives the retry hint.
    /// </summary>
    public string OverviewHint
    {
        get
        {
            if (!IsConnected)
            {
                return "O TriggerPC precisa reiniciar. Feche o app e abra de novo pelo menu Iniciar.";
            }

            if (string.Equals(CloudStatus, "Online", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(PairedAccountEmail))
                {
                    return $"Tudo certo. Conectado como {PairedAccountEmail}.";
                }

                return "Tudo certo. Este PC está conectado. Cadastre comandos quando quiser.";
            }

            if (string.Equals(CloudIssue, "NeedsRepairing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(CloudStatus, "Vínculo expirado", StringComparison.OrdinalIgnoreCase))
            {
                return "O vínculo deste PC com a conta não vale mais. Abra a aba Nuvem, gere um novo código e confirme no painel do TriggerPC.";
            }

            if (string.Equals(CloudStatus, "Indisponível no momento", StringComparison.OrdinalIgnoreCase)
                || string.Equals(CloudIssue, "Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                return "Não foi possível conectar ao TriggerPC agora. Tente novamente em alguns minutos.";
            }

            return "Este PC ainda não está ligado a uma conta. Abra a aba Nuvem para parear.";
        }
    }

    /// <summary>
    /// Enum values exposed for binding a picker of command types.
    /// </summary>
    public Array CommandTypes => Enum.GetValues<CommandType>();

    /// <summary>
    /// ConfigureAwait(true) keeps continuations on the UI thread, which the collection and property
    /// updates need.
    /// </summary>
    public async Task InitializeAsync()
    {
        await ReloadAsync().ConfigureAwait(true);
        await RefreshStatusAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

        // Sorting runs in memory after loading every row; names sort case-insensitively, and
        // history keeps the 100 most recent by FinishedAt.
        var commands = (await db.Commands.AsNoTracking().ToListAsync().ConfigureAwait(true))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var history = (await db.History.AsNoTracking().ToListAsync().ConfigureAwait(true))
            .OrderByDescending(h => h.FinishedAt)
            .Take(100)
            .ToList();

        // Clearing then adding raises a change for each item in the bound lists.
        Commands.Clear();
        foreach (var command in commands)
        {
            Commands.Add(command);
        }

        History.Clear();
        foreach (var item in history)
        {
            History.Add(item);
        }
    }

    /// <summary>
    /// Pipe failures become a StatusMessage. A null status turns ServiceStatusText into "Sem dados"
    /// but leaves cloud and pairing fields as they were, because ApplyServiceStatus returns early.
    /// </summary>
    [RelayCommand]
    private async Task RefreshStatusAsync()
    {
        try
        {
            var status = await _pipeClient.RequestStatusAsync().ConfigureAwait(true);
            ServiceStatusText = FormatServiceStatus(status);
            ApplyServiceStatus(status);
            // Raised explicitly because IsConnected may have changed even when no cloud property
            // did.
            OnPropertyChanged(nameof(OverviewHint));
            if (status is null)
            {
                StatusMessage = "Sem resposta do serviço.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Falha ao ler status: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // Same work as a status refresh, exposed as a separate UI command.
        await RefreshStatusAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task StartPairingAsync()
    {
        try
        {
            var pairing = await _pipeClient.StartPairingAsync().ConfigureAwait(true);
            if (pairing is null)
            {
                StatusMessage = "Sem resposta de pareamento do serviço.";
                return;
            }

            ApplyPairingStatus(pairing);
            // Shows the code when one was issued, else the service's message, else a default.
            StatusMessage = !string.IsNullOrWhiteSpace(pairing.Code)
                ? $"Código: {pairing.Code}"
                : pairing.Message ?? "Pareamento iniciado.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Falha no pareamento: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task PublishCommandsAsync()
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

            // The enabled and remote-execution filter runs in the database query. Each item
            // carries no TargetPath or Arguments, and Description is always null.
            var commands = await db.Commands
                .AsNoTracking()
                .Where(c => c.Enabled && c.AllowRemoteExecution)
                .ToListAsync()
                .ConfigureAwait(true);
            var items = commands.Select(c => new PublishCommandItem
                {
                    Id = c.Id,
                    Name = c.Name,
                    RemoteAlias = c.RemoteAlias,
                    Description = null,
                    CommandType = c.Type,
                    Enabled = c.Enabled,
                    AllowRemoteExecution = c.AllowRemoteExecution,
                })
                .ToList();

            var result = await _pipeClient.PublishCommandsAsync(items).ConfigureAwait(true);
            // Three outcomes: no reply, success with the published count, or failure with the
            // service's error text.
            StatusMessage = result is null
                ? "Sem resposta ao publicar."
                : result.Success
                    ? $"Publicados {result.PublishedCount} comando(s) na nuvem."
                    : $"Falha: {result.ErrorMessage}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Falha ao publicar: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RegisterNetworkInfoAsync()
    {
        try
        {
            var result = await _pipeClient.RegisterNetworkInfoAsync().ConfigureAwait(true);
            if (result is null)
            {
                NetworkInfoStatus = "Sem resposta do serviço.";
                StatusMessage = NetworkInfoStatus;
                return;
            }

            // "—" stands in when the service returned no MAC.
            DetectedMacAddress = string.IsNullOrWhiteSpace(result.MacAddress) ? "—" : result.MacAddress;
            // Success without publishing shows the service's error text if any, otherwise "MAC X
            // detectado"; a failure shows the error or a generic message.
            NetworkInfoStatus = result.Success
                ? result.PublishedToServer
                    ? $"MAC {result.MacAddress} registrado no servidor."
                    : result.ErrorMessage ?? $"MAC {result.MacAddress} detectado."
                : result.ErrorMessage ?? "Falha ao detectar MAC.";
            StatusMessage = NetworkInfoStatus;
        }
        catch (Exception ex)
        {
            NetworkInfoStatus = $"Falha: {ex.Message}";
            StatusMessage = NetworkInfoStatus;
        }
    }

    [RelayCommand]
    private async Task AddCommandAsync()
    {
        // The alias may be blank; only name and path are required.
        if (string.IsNullOrWhiteSpace(NewCommandName) || string.IsNullOrWhiteSpace(NewCommandPath))
        {
            StatusMessage = "Nome e caminho são obrigatórios.";
            return;
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
        // New commands start enabled and remotely executable, so the next PublishCommandsAsync
        // includes them; version 7 GUIDs are time-ordered.
        var entity = new LocalCommandEntity
        {
            Id = Guid.CreateVersion7(),
            Name = NewCommandName.Trim(),
            RemoteAlias = NewCommandAlias.Trim(),
            Type = NewCommandType,
            TargetPath = NewCommandPath.Trim(),
            Arguments = string.Empty,
            Enabled = true,
            AllowRemoteExecution = true,
            CreatedAt = _timeProvider.GetUtcNow(),
            UpdatedAt = _timeProvider.GetUtcNow(),
        };

        db.Commands.Add(entity);
        await db.SaveChangesAsync().ConfigureAwait(true);
        StatusMessage = $"Comando '{entity.Name}' cadastrado.";
        // Reload so the new row appears in its sorted position.
        await ReloadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void BrowseTarget()
    {
        // Batch and CMD types get their own filter; every other type falls back to executables.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = NewCommandType switch
            {
                CommandType.BatchFile => "Batch (*.bat)|*.bat|All files (*.*)|*.*",
                CommandType.CommandFile => "CMD (*.cmd)|*.cmd|All files (*.*)|*.*",
                _ => "Executable (*.exe)|*.exe|All files (*.*)|*.*",
            },
        };

        // ShowDialog returns bool?, and only an explicit true updates the path.
        if (dialog.ShowDialog() == true)
        {
            NewCommandPath = dialog.FileName;
        }
    }

    [RelayCommand]
    private async Task TestSelectedCommandAsync()
    {
        if (SelectedCommand is null)
        {
            StatusMessage = "Selecione um comando.";
            return;
        }

        try
        {
            // Runs the command through the execution service with a fresh execution id, an expiry
            // one minute ahead and the source "local"; the reload afterwards shows the new history
            // entry.
            var result = await _executionService.ExecuteByIdAsync(
                SelectedCommand.Id,
                Guid.CreateVersion7(),
                _timeProvider.GetUtcNow().AddMinutes(1),
                "local").ConfigureAwait(true);
            StatusMessage = result.Success ? $"OK (exit {result.ExitCode}, {result.DurationMs} ms)" : $"Falhou: {result.ErrorMessage}";
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedCommandAsync()
    {
        // Returns silently with no message when nothing is selected.
        if (SelectedCommand is null)
        {
            return;
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
        // Looked up again in this new context because SelectedCommand came from a no-tracking
        // query; if the row is already gone, the list is still reloaded.
        var entity = await db.Commands.FirstOrDefaultAsync(c => c.Id == SelectedCommand.Id).ConfigureAwait(true);
        if (entity is not null)
        {
            db.Commands.Remove(entity);
            await db.SaveChangesAsync().ConfigureAwait(true);
        }

        await ReloadAsync().ConfigureAwait(true);
        StatusMessage = "Comando removido.";
    }

    [RelayCommand]
    private async Task ScheduleRestartAsync()
    {
        try
        {
            var execId = Guid.CreateVersion7();
            // Set before the request is sent, so CancelRestartAsync already has the id while the
            // request is in flight.
            PendingPowerExecutionId = execId;
            // A 30-second delay with a local warning and cancel allowed; the request expires two
            // minutes after it was made.
            await _pipeClient.RequestPowerActionAsync(new PowerActionRequestPayload
            {
                ExecutionId = execId,
                Action = PrivilegedAction.RestartComputer,
                RequestedAt = _timeProvider.GetUtcNow(),
                ExpiresAt = _timeProvider.GetUtcNow().AddMinutes(2),
                DelaySeconds = 30,
                ShowLocalWarning = true,
                AllowCancel = true,
            }).ConfigureAwait(true);
            StatusMessage = "Reinício agendado (30s). Use Cancelar para abortar.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task CancelRestartAsync()
    {
        // Extracts the Guid; null means no restart is known to this window.
        if (PendingPowerExecutionId is not { } execId)
        {
            StatusMessage = "Nenhum reinício pendente conhecido.";
            return;
        }

        try
        {
            await _pipeClient.CancelPowerActionAsync(execId).ConfigureAwait(true);
            StatusMessage = "Cancelamento solicitado.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// A null status changes nothing. The email is replaced only by a non-blank value and cleared
    /// only when the service is not authenticated.
    /// </summary>
    private void ApplyServiceStatus(ServiceStatusPayload? status)
    {
        if (status is null)
        {
            return;
        }

        CloudIssue = status.CloudIssue ?? "None";
        // CloudIssue is assigned first because FormatCloudStatus reads it.
        CloudStatus = FormatCloudStatus(status.IsCloudConnected, status.IsAuthenticated, CloudIssue);

        if (!string.IsNullOrWhiteSpace(status.AccountEmail))
        {
            PairedAccountEmail = status.AccountEmail;
        }
        else if (!status.IsAuthenticated)
        {
            PairedAccountEmail = string.Empty;
        }

        // A pending code takes priority over authenticated state, with expiry shown in local time;
        // when unauthenticated with no code, PairingCode keeps its old value and only PairingInfo
        // resets.
        if (!string.IsNullOrWhiteSpace(status.PairingCode))
        {
            PairingCode = status.PairingCode;
            PairingInfo = status.PairingExpiresAt is { } exp
                ? $"Aguardando confirmação (expira {exp.LocalDateTime:HH:mm:ss})"
                : "Aguardando confirmação no painel";
        }
        else if (status.IsAuthenticated)
        {
            PairingCode = "—";
            PairingInfo = string.Equals(CloudIssue, "NeedsRepairing", StringComparison.OrdinalIgnoreCase)
                ? "É preciso parear de novo na aba Nuvem."
                : string.IsNullOrWhiteSpace(status.AccountEmail)
                    ? "PC ligado a uma conta."
                    : $"Ligado à conta {status.AccountEmail}";
        }
        else
        {
            PairingInfo = "Não pareado.";
        }
    }

    private void ApplyPairingStatus(PairingStatusPayload pairing)
    {
        // Blank codes and emails in the event do not overwrite values already shown.
        if (!string.IsNullOrWhiteSpace(pairing.Code))
        {
            PairingCode = pairing.Code;
        }

        if (!string.IsNullOrWhiteSpace(pairing.AccountEmail))
        {
            PairedAccountEmail = pairing.AccountEmail;
        }

        PairingInfo = pairing.Message ?? (pairing.IsPaired ? "PC ligado a uma conta." : "Não pareado.");

        // Cloud state is recomputed only when connected or paired; a payload with both false
        // leaves CloudStatus and CloudIssue as the last service status set them, and a connected
        // payload resets the issue to "None".
        if (pairing.IsCloudConnected || pairing.IsPaired)
        {
            if (pairing.IsCloudConnected)
            {
                CloudIssue = "None";
            }

            CloudStatus = FormatCloudStatus(pairing.IsCloudConnected, pairing.IsPaired, CloudIssue);
        }
    }

    /// <summary>
    /// Connected wins over any issue, then NeedsRepairing, then unpaired, otherwise paired but
    /// offline. Example: (false, true, "None") gives "Indisponível no momento".
    /// </summary>
    private static string FormatCloudStatus(bool isCloudConnected, bool isPaired, string cloudIssue)
    {
        if (isCloudConnected)
        {
            return "Online";
        }

        if (string.Equals(cloudIssue, "NeedsRepairing", StringComparison.OrdinalIgnoreCase))
        {
            return "Vínculo expirado";
        }

        if (!isPaired)
        {
            return "Não pareado";
        }

        return "Indisponível no momento";
    }

    private static string FormatLocalServiceState(PipeConnectionState state)
    {
        // Any state other than the three listed maps to "Indisponível".
        return state switch
        {
            PipeConnectionState.Connected => "OK",
            PipeConnectionState.Connecting => "Conectando…",
            PipeConnectionState.Reconnecting => "Reconectando…",
            _ => "Indisponível",
        };
    }

    private static string FormatServiceStatus(ServiceStatusPayload? status)
    {
        if (status is null)
        {
            return "Sem dados";
        }

        // Connected gives cloud=on, authenticated but offline gives cloud=off, and anything else
        // gives unpaired.
        var cloud = status.IsCloudConnected ? "cloud=on" : status.IsAuthenticated ? "cloud=off" : "unpaired";
        return $"v{status.ServiceVersion} | {cloud} | agentes={status.ConnectedAgentCount}";
    }
}
