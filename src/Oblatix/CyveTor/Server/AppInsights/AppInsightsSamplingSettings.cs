/*
 * Sampling options: percentage kept, plus types, category prefixes and a minimum trace severity
 * exempted from sampling.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.CyveTor.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }

    public string[]? ExcludedTypes { get; set; }

    public string[]? ExcludedCategories { get; set; }

    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
