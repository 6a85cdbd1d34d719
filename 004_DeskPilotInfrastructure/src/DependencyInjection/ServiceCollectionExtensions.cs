/*
 * Registers option classes bound to named configuration sections, with data-annotation checks that
 * run when the host starts rather than on first use.
 */
using DeskPilot.Infrastructure.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DeskPilot.Infrastructure.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Binds TOptions to the section called sectionName and returns the builder so callers can
    /// chain more validation; a missing required value or out-of-range number makes host startup
    /// throw.
    /// </summary>
    public static OptionsBuilder<TOptions> AddValidatedOptions<TOptions>(
        this IServiceCollection services,
        string sectionName)
        where TOptions : class
    {
        return services
            .AddOptions<TOptions>()
            .BindConfiguration(sectionName)
            .ValidateDataAnnotations()
            .ValidateOnStart();
    }

    public static IServiceCollection AddDeskPilotServiceOptions(this IServiceCollection services)
    {
        services.AddValidatedOptions<ServiceOptions>(ServiceOptions.SectionName);
        return services;
    }

    public static IServiceCollection AddDeskPilotAgentOptions(this IServiceCollection services)
    {
        services.AddValidatedOptions<AgentOptions>(AgentOptions.SectionName);
        return services;
    }
}
