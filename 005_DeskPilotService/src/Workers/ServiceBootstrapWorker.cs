/*
 * Hosted background task that logs the service version once at start. It then logs the number of
 * connected agents at debug level every minute until the host stops.
 */
using DeskPilot.Infrastructure.Options;
using DeskPilot.Service.Pipes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DeskPilot.Service.Workers;

/// <summary>
/// Logs service start, then runs a light heartbeat loop.
/// </summary>
public sealed class ServiceBootstrapWorker : BackgroundService
{
    private readonly ILogger<ServiceBootstrapWorker> _logger;
    private readonly IOptions<ServiceOptions> _options;
    private readonly NamedPipeServerHost _pipeHost;

    public ServiceBootstrapWorker(
        ILogger<ServiceBootstrapWorker> logger,
        IOptions<ServiceOptions> options,
        NamedPipeServerHost pipeHost)
    {
        _logger = logger;
        _options = options;
        _pipeHost = pipeHost;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "DeskPilot Service {Version} running. Pipe host active. Waiting for agents...",
            _options.Value.ServiceVersion);

        while (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogDebug("Heartbeat: connected agents={Count}", _pipeHost.ConnectedAgents.Count);
            // On shutdown this delay throws OperationCanceledException, which ends ExecuteAsync.
            // The while check only catches a stop that arrives while the heartbeat line is being
            // logged.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false);
        }
    }
}
