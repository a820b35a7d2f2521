/*
 * Checks how data protection keys are kept under the data folder, and how Application Insights
 * sampling is set up. Keys are written encrypted with the KeyStorage key and read back after a
 * restart. When the server starts with another key, the old key file is left in place. The
 * sampling tests run ExtendedSamplingTelemetryProcessor directly or through the configured sink.
 * They try excluded categories, a minimum severity and excluded telemetry types.
 */
using System.Xml;
using System.Xml.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.AppInsights;

namespace CyveTor.Server.Tests;

public class KeyStorageAndTelemetryTests
{
    /// <summary>
    /// Reads the sampling mark: 100 means the item is kept whatever the sampling rate, and null
    /// means no processor set it.
    /// </summary>
    private static double? Sampling(ITelemetry item) => ((ISupportSampling)item).SamplingPercentage;

    private static string[] KeyFiles(TestServer server) => Directory.GetFiles(Path.Combine(server.DataDir, "DataProtectionKeys"));

    [Fact]
    public void DataProtectionKeysAreStoredEncryptedReadBackWithTheSameKeyAndKeptUnderAnother()
    {
        string dataDir, payload;
        using (var server = new TestServer())
        {
            dataDir = server.DataDir;
            payload = server.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Protect("hello");
            string keyFile = Assert.Single(KeyFiles(server));
            // The key file is not readable XML, which shows the key ring is stored encrypted.
            Assert.ThrowsAny<XmlException>(() => XDocument.Load(keyFile));
        }

        // Same data folder and default settings, so the key file is decrypted and the payload
        // opens again.
        using (var restarted = new TestServer(dataDir))
            Assert.Equal("hello", restarted.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Unprotect(payload));

        string oldKeyFile = Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "DataProtectionKeys")));
        // 64 hex digits give a 32-byte key that differs from the default one. The stored key
        // cannot be decrypted with it, so Unprotect fails.
        using var otherKey = new TestServer(dataDir, ("KeyStorage:Key", new string('7', 64)));
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() =>
            otherKey.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Unprotect(payload));
        // The unreadable key file is still there, so starting with the wrong key does not remove
        // it.
        Assert.Contains(oldKeyFile, KeyFiles(otherKey));

        using var keyBack = new TestServer(dataDir);
        // Back on the first key, the old file works again.
        Assert.Equal("hello", keyBack.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Unprotect(payload));
    }

    [Fact]
    public void SamplingIsConfiguredFromTheSettings()
    {
        using var server = new TestServer(null, ("AppInsights:Sampling:Percentage", "50"), ("AppInsights:Sampling:ExcludedMinSeverityLevel", "Warning"));
        var firstProcessor = server.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessors.First();

        // The settings are logged as JSON. ExcludedMinSeverityLevel appears as 2, the enum value
        // of SeverityLevel.Warning.
        Assert.Contains(server.Log, line => line.StartsWith("Sampling enabled: {") && line.Contains("\"Percentage\":50") && line.Contains("\"ExcludedMinSeverityLevel\":2"));
        var warning = new TraceTelemetry("w", SeverityLevel.Warning);
        var information = new TraceTelemetry("i", SeverityLevel.Information);
        firstProcessor.Process(warning);
        firstProcessor.Process(information);
        // Warning is at the minimum, so it is marked 100. Information is sampled at the configured
        // 50 percent.
        Assert.Equal(100, Sampling(warning));
        Assert.NotEqual(100, Sampling(information));

        using var withoutSampling = new TestServer();
        _ = withoutSampling.Services;
        // With no Sampling section, nothing is enabled or logged.
        Assert.DoesNotContain(withoutSampling.Log, line => line.StartsWith("Sampling enabled"));

        // Percentage 0 drops every item that is sampled, so only the excluded types should get
        // through.
        using var excludingTypes = new TestServer(null, ("AppInsights:Sampling:Percentage", "0"), ("AppInsights:Sampling:ExcludedTypes:0", "Event"), ("AppInsights:Sampling:ExcludedTypes:1", "Exception"));
        var sink = excludingTypes.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink;
        var channel = new CollectingChannel();
        // Replacing the sink's channel with a collecting one shows what leaves the sink.
        sink.TelemetryChannel = channel;
        var sent = new ITelemetry[] { new EventTelemetry("e"), new ExceptionTelemetry(new Exception("x")), new TraceTelemetry("t"), new RequestTelemetry() };
        foreach (var item in sent)
            sink.TelemetryProcessors.First().Process(item);
        // The event and the exception reach the channel, in that order. The trace and the request
        // are dropped.
        Assert.Equal(sent.Take(2), channel.Items);
    }

    /// <summary>
    /// Keeps sent items in a list instead of sending them anywhere.
    /// </summary>
    private sealed class CollectingChannel : ITelemetryChannel
    {
        public List<ITelemetry> Items { get; } = [];
        public bool? DeveloperMode { get; set; }
        public string? EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Items.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }

    /// <summary>
    /// Stands as the next processor and only records what it receives, to show whether the sampling
    /// processor forwards items.
    /// </summary>
    private sealed class Collector : ITelemetryProcessor
    {
        public List<ITelemetry> Items { get; } = [];
        public void Process(ITelemetry item) => Items.Add(item);
    }

    [Fact]
    public void ExcludedCategoriesMatchByCaseInsensitivePrefix()
    {
        var next = new Collector();
        var processor = new ExtendedSamplingTelemetryProcessor(next, ["Microsoft.AspNetCore"], null);
        var matching = new TraceTelemetry("a") { Properties = { ["CategoryName"] = "microsoft.aspnetcore.Hosting" } };
        // This name contains the prefix but does not start with it, so it is not excluded.
        var other = new TraceTelemetry("b") { Properties = { ["CategoryName"] = "Oblatix.Microsoft.AspNetCore" } };
        var uncategorized = new RequestTelemetry();

        processor.Process(matching);
        processor.Process(other);
        processor.Process(uncategorized);

        Assert.Equal(100, Sampling(matching));
        Assert.Null(Sampling(other));
        Assert.Null(Sampling(uncategorized));
        // All three items are forwarded: the processor marks items but drops none.
        Assert.Equal(3, next.Items.Count);
    }

    [Fact]
    public void ExcludedSeverityAppliesToTracesAtOrAboveTheMinimum()
    {
        var processor = new ExtendedSamplingTelemetryProcessor(new Collector(), null, SeverityLevel.Warning);
        var error = new TraceTelemetry("e", SeverityLevel.Error);
        var information = new TraceTelemetry("i", SeverityLevel.Information);
        var noSeverity = new TraceTelemetry("n");
        // Severity is looked at only on traces, so this Critical exception stays unmarked.
        var exception = new ExceptionTelemetry { SeverityLevel = SeverityLevel.Critical };

        foreach (var item in new ITelemetry[] { error, information, noSeverity, exception })
            processor.Process(item);

        Assert.Equal(100, Sampling(error));
        Assert.Null(Sampling(information));
        // A trace without a severity is not excluded.
        Assert.Null(Sampling(noSeverity));
        Assert.Null(Sampling(exception));
    }

    [Fact]
    public void HexStringConverterMakesOneByteOfTwoDigits()
    {
        // Two hex digits make one byte, in either case.
        Assert.Equal(new byte[] { 0x0a, 0xff, 0x10 }, HexStringConverter.ToBytes("0aFf10"));
        Assert.Empty(HexStringConverter.ToBytes("")!);
        Assert.Null(HexStringConverter.ToBytes(null));
        // A digit that is not hex throws rather than being skipped.
        Assert.Throws<ArgumentException>(() => HexStringConverter.ToBytes("0g"));
    }
}
