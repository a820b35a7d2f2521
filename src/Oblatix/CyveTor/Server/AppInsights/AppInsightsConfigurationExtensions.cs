/*
 * Turns on Application Insights fixed-rate sampling from the bound AppInsightsSamplingSettings.
 * Optionally, it first adds an ExtendedSamplingTelemetryProcessor to the default sink's processor
 * chain, so that chosen items escape sampling. It then adds the sampler, builds the chain and logs
 * the settings as JSON. Nothing is changed when the percentage is unset or outside 0 to 100.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

        // A null Percentage fails both lifted comparisons, so leaving it unset disables sampling,
        // while 100 keeps every item.
        if (settings.Percentage >= 0 && settings.Percentage <= 100)
        {
            var samplingProcessor = app.ApplicationServices
                .GetService<TelemetryConfiguration>()
                .DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            // Added before UseSampling, so it runs earlier in the chain and marks items before the
            // sampler handles them.
            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
            {
                samplingProcessor.Use(
                    next => new ExtendedSamplingTelemetryProcessor(
                        next,
                        settings.ExcludedCategories,
                        settings.ExcludedMinSeverityLevel));
            }

            // For example, ["Event","Exception"] becomes "Event;Exception". Null means no types
            // are excluded from sampling.
            var excludedTypes = settings.ExcludedTypes == null
                ? null
                : String.Join(";", settings.ExcludedTypes);
            samplingProcessor.UseSampling(settings.Percentage.Value, excludedTypes);

            // Build puts the processors added above into the sink's chain; until it runs they take
            // no effect.
            samplingProcessor.Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>()
                .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);

            var serializedSettings = settings.ToJson();

            logger.LogInformation($"Sampling enabled: {serializedSettings}");
        }

        return app;
    }
}
