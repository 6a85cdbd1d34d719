/*
 * Sets up Serilog for the DeskPilot hosts: a console-only bootstrap logger for early startup, then
 * a host logger writing to the console and to daily rolling files, with dictionary entries whose
 * keys match a fixed list of sensitive names replaced by a redaction marker.
 * ConfigureBootstrapLogger covers the time before the host is built. Because preserveStaticLogger
 * is false, the logger built by UseDeskPilotSerilog then replaces the static one.
 */
using DeskPilot.Infrastructure.Paths;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace DeskPilot.Infrastructure.Logging;

public static class DeskPilotLogging
{
    /// <summary>
    /// Matching is case-insensitive through this set's comparer, so "Password" and "PASSWORD" are
    /// both redacted; the policy depends on this instance keeping that comparer.
    /// </summary>
    private static readonly HashSet<string> SensitivePropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "password",
        "PasswordHash",
        "token",
        "accessToken",
        "refreshToken",
        "credential",
        "credentialSecret",
        "secret",
        "authorization",
        "nonce",
        "commandLine",
        "script",
        "scriptContent",
        "arguments"
    };

    public static Microsoft.Extensions.Hosting.IHostBuilder UseDeskPilotSerilog(
        this Microsoft.Extensions.Hosting.IHostBuilder hostBuilder,
        string logDirectory,
        string applicationName)
    {
        ArgumentNullException.ThrowIfNull(hostBuilder);
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationName);

        // Created up front so the file sink can open its log; it does nothing if the folder
        // already exists.
        Directory.CreateDirectory(logDirectory);

        return hostBuilder.UseSerilog((context, services, configuration) =>
        {
            // Files roll daily with the date inserted before the extension and keep the 14 newest.
            // Each file is capped at 1 GiB (1024*1024*1024 bytes), and shared mode lets several
            // processes write one file.
            configuration
                .ReadFrom.Configuration(context.Configuration)
                .ReadFrom.Services(services)
                .Enrich.FromLogContext()
                .Enrich.WithProperty("Application", applicationName)
                .Destructure.With(new SensitiveDataDestructuringPolicy(SensitivePropertyNames))
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    Path.Combine(logDirectory, $"{applicationName}-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
        }, preserveStaticLogger: false, writeToProviders: false);
    }

    public static void ConfigureBootstrapLogger(string applicationName)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.WithProperty("Application", applicationName)
            .WriteTo.Console()
            .CreateBootstrapLogger();
    }
}

internal sealed class SensitiveDataDestructuringPolicy(HashSet<string> sensitiveNames) : IDestructuringPolicy
{
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue? result)
    {
        // Only dictionaries are handled here; returning false lets Serilog fall back to other
        // policies or its default destructuring.
        if (value is not System.Collections.IDictionary dictionary)
        {
            result = new ScalarValue(null);
            return false;
        }

        var properties = new List<LogEventProperty>();
        foreach (System.Collections.DictionaryEntry entry in dictionary)
        {
            // A null key is written under the literal name "null".
            var key = entry.Key?.ToString() ?? "null";
            LogEventPropertyValue propertyValue = sensitiveNames.Contains(key)
                ? new ScalarValue("[REDACTED]")
                : propertyValueFactory.CreatePropertyValue(entry.Value, destructureObjects: true);

            properties.Add(new LogEventProperty(key, propertyValue));
        }

        result = new StructureValue(properties);
        return true;
    }
}
