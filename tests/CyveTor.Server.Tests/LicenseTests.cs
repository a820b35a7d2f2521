/*
 * Tests the licence endpoints and LicenseKey. The stored licence lives in
 * settings/Global-global.json under clientSettings.licensing.license, either as Free or as
 * name|key. LicenseDetailsSource returns null for every name and key, so a stored key never loads:
 * GET answers 204 and every check reports Invalid.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server;

namespace CyveTor.Server.Tests;

public class LicenseTests
{
    private static string? StoredLicense(TestServer server) =>
        JsonNode.Parse(server.ReadData("settings/Global-global.json"))!["clientSettings"]!["licensing"]!["license"]!.GetValue<string>();

    [Fact]
    public async Task ATrialIsStoredAsFreeAndAKeyIsStoredButRefused()
    {
        using var server = new TestServer();
        var client = server.Client();
        // Nothing is stored yet, so there is no licence to show.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);

        await client.PostAsJsonAsync("ui-api/license", new { LicenseType = "trial" });
        // A trial is stored as Free, yet shown back as licence type trial.
        Assert.Equal("Free", StoredLicense(server));
        Assert.Equal("trial", JsonNode.Parse(await client.GetStringAsync("ui-api/license"))!["licenseType"]!.GetValue<string>());

        await client.PostAsJsonAsync("ui-api/license", new { LicenseType = "license", LicenseName = " Acme ", LicenseKey = " ABC-123 " });
        // Name and key are trimmed and joined with a bar. The key is kept even though it cannot
        // load, so GET answers 204 again.
        Assert.Equal("Acme|ABC-123", StoredLicense(server));
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);

        await client.PostAsJsonAsync("ui-api/license", new { LicenseType = "other" });
        // An unknown licence type leaves the stored licence unchanged.
        Assert.Equal("Acme|ABC-123", StoredLicense(server));
    }

    [Fact]
    public async Task EveryKeyChecksInvalid()
    {
        using var server = new TestServer();
        var client = server.Client();

        Assert.Equal("Invalid", JsonNode.Parse(await client.GetStringAsync("ui-api/license/check?licenseName=Acme&licenseKey=ABC-123"))!["errorMessage"]!.GetValue<string>());
        // An empty key is also reported as Invalid.
        Assert.Equal("Invalid", JsonNode.Parse(await client.GetStringAsync("ui-api/license/check?licenseName=Acme&licenseKey="))!["errorMessage"]!.GetValue<string>());
    }

    [Fact]
    public async Task WithoutEditSettingsTheLicenceIsHiddenAndNotWritten()
    {
        using var server = new TestServer();
        await server.Client().PostAsJsonAsync("ui-api/license", new { LicenseType = "trial" });
        server.AddUser("Bob", "bob-secret");
        var client = server.Client("bob", "bob-secret");

        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);
        // For a user without the right, the check answers with no error message instead of
        // refusing.
        Assert.Null(JsonNode.Parse(await client.GetStringAsync("ui-api/license/check?licenseName=a&licenseKey=b"))!["errorMessage"]);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("ui-api/license", new { LicenseType = "license", LicenseName = "a", LicenseKey = "b" })).StatusCode);
        // The refused post left the trial as it was.
        Assert.Equal("Free", StoredLicense(server));
    }

    [Fact]
    public void LicenseKeyParsesAndFormatsByItsRules()
    {
        Assert.Null(LicenseKey.Parse(" "));
        Assert.Equal(LicenseKeyKind.Free, LicenseKey.Parse("Free")!.Kind);
        // A bar makes it a paid key, even when the name part reads free.
        Assert.Equal(LicenseKeyKind.Paid, LicenseKey.Parse("free|x")!.Kind);
        // Each part is trimmed, and anything after the second bar is ignored.
        Assert.Equal(new LicenseKey(LicenseKeyKind.Paid, "Acme", "K1"), LicenseKey.Parse(" Acme | K1 |rest"));
        // Text with no bar that is not Free has no second part to read, so Parse throws.
        Assert.Throws<IndexOutOfRangeException>(() => LicenseKey.Parse("no bar"));

        Assert.Equal("Free", LicenseKey.Empty.FormatKey());
        Assert.Equal("Acme|K1", LicenseKey.Create(" Acme ", " K1 ").FormatKey());
        // A blank key, or a missing name, formats as an empty string.
        Assert.Equal("", LicenseKey.Create("Acme", " ").FormatKey());
        Assert.Equal("", LicenseKey.Create(null, "K1").FormatKey());
    }
}
