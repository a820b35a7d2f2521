/*
 * Telemetry processor that exempts chosen items from sampling by setting their SamplingPercentage
 * to 100, then always passes the item to the next processor. Only items that support sampling are
 * changed. A trace is exempted when its severity is at or above the configured minimum. An item
 * with properties is exempted when its CategoryName starts with one of the configured prefixes,
 * ignoring case.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.CyveTor.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor(
    ITelemetryProcessor next,
    string[]? excludedCategories,
    SeverityLevel? excludedMinSeverityLevel)
    : ITelemetryProcessor
{
    /// <summary>
    /// Required, because Process forwards every item to it.
    /// </summary>
    private readonly ITelemetryProcessor _next = next ?? throw new ArgumentNullException(nameof(next));
    private readonly string[] _excludedCategories = excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel = excludedMinSeverityLevel;

    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling supportSampling)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSampling.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel.HasValue)
        {
            if (telemetry is TraceTelemetry traceTelemetry)
            {
                var traceSeverityLevel = traceTelemetry.SeverityLevel;
                var minSeverityLevel = _excludedMinSeverityLevel;

                // With a minimum of Warning, an Error trace is exempted while an Information trace
                // is still sampled; a trace with no SeverityLevel compares false.
                return traceSeverityLevel >= minSeverityLevel;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // A null or empty list exempts nothing.
        if (_excludedCategories?.Any() ?? false)
        {
            if (telemetry is ISupportProperties telemetryWithProperties)
            {
                if (telemetryWithProperties.Properties.TryGetValue("CategoryName", out string categoryName)
                    && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // Prefix match: the prefix "Oblatix" exempts the category
                    // "oblatix.CyveTor.Server".
                    bool isExcluded =
                        _excludedCategories.Any(c =>
                            categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                    return isExcluded;
                }
            }
        }

        return false;
    }
}
