/*
 * Checks two pieces of infrastructure setup: option validation that keeps the host from starting,
 * and Serilog redaction of sensitive dictionary keys. Each test builds its own host with only the
 * registration under test.
 */
using DeskPilot.Infrastructure.DependencyInjection;
using DeskPilot.Infrastructure.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DeskPilot.Tests;

public class InfrastructureTests
{
    [Fact]
    public async Task ServiceOptions_OutOfRangePowerDelayStopsTheHostFromStarting()
    {
        using var host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Service:DefaultPowerDelaySeconds"] = "2",
            }))
            .ConfigureServices(s => s.AddDeskPilotServiceOptions())
            .Build();

        // Validation fails at StartAsync, not at Build.
        var ex = await Assert.ThrowsAsync<OptionsValidationException>(() => host.StartAsync());
        Assert.Contains("DefaultPowerDelaySeconds", ex.Message);
    }

    [Fact]
    public async Task Logging_RedactsSensitiveDictionaryKeysOnly()
    {
        var logs = TestPaths.NewTempDirectory();
        // Disposing the host ends the block and flushes the log file before it is read.
        using (var host = Host.CreateDefaultBuilder().UseDeskPilotSerilog(logs, "redaction").Build())
        {
            var logger = host.Services.GetRequiredService<ILogger<InfrastructureTests>>();
            // Password and accessToken are expected to be masked while User is logged as is.
            var data = new Dictionary<string, string> { ["Password"] = "hunter2", ["accessToken"] = "tok-123", ["User"] = "maria" };
            logger.LogInformation("Login {@Data}", data);
        }

        var text = await File.ReadAllTextAsync(Directory.GetFiles(logs, "redaction-*.log").Single());
        Assert.DoesNotContain("hunter2", text);
        Assert.DoesNotContain("tok-123", text);
        Assert.Contains("[REDACTED]", text);
        Assert.Contains("maria", text);
    }
}
