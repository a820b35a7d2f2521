/*
 * Tests the settings endpoints over HTTP against a TestServer: screenshot settings, the setup
 * content and its download, and the client user check. Settings are stored in
 * settings/Global-global.json under the data folder and survive a restart. The AuthenticationType
 * setting changes what the screenshot and user-check endpoints do. A user without the needed
 * operation gets 403, and nothing is written.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace CyveTor.Server.Tests;

public class SettingsEndpointsTests
{
    [Fact]
    public async Task ScreenshotsSettingsAreStoredAndSurviveARestart()
    {
        string dataDir;
        using (var server = new TestServer())
        {
            dataDir = server.DataDir;
            var client = server.Client();
            await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=30", null);
            // Only the flag is sent, so the stored path and day limit stay as they were.
            await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null);
        }

        using var restarted = new TestServer(dataDir);
        // Read by a new server on the same folder: the partial update kept both dir and keepDays.
        Assert.Equal("""{"enabled":false,"dir":"/shots","keepDays":30}""", await restarted.Client().GetStringAsync("ui-api/screenshotsSettings"));

        await restarted.Client().PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/ignored&isPathDefault=true&daysLimitValue=7", null);
        // isPathDefault=true stores no dir and ignores the path that was sent.
        Assert.Equal("""{"enabled":true,"dir":null,"keepDays":7}""", await restarted.Client().GetStringAsync("ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task UnderOpenIdConnectScreenshotsSettingsShowOnlyTheFlagAndAreNotChanged()
    {
        using var server = new TestServer(null, ("AuthenticationType", "OpenIdConnect"));
        server.WriteData("settings/Global-global.json", """{"screenshots":{"enabled":true,"dir":"/shots","keepDays":3}}""");

        await server.Client().PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null);

        // The post was ignored and only the flag is shown. dir and keepDays come back null even
        // though the file holds values for them.
        Assert.Equal("""{"enabled":true,"dir":null,"keepDays":null}""", await server.Client().GetStringAsync("ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task SetupAnswersTheStoredContentAndADownloadOfIt()
    {
        using var server = new TestServer();
        var client = server.Client();
        // No deployment content is stored yet.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/setup")).StatusCode);

        server.WriteData("settings/Global-global.json", """{"deploymentContent":{"dataFolder":"C:\\data","server":{}}}""");
        Assert.Equal("C:\\data", JsonNode.Parse(await client.GetStringAsync("ui-api/setup"))!["dataFolder"]!.GetValue<string>());

        var download = await client.PostAsync("ui-api/setup", null);
        Assert.Equal("attachment; filename=CyveTorTrackerSettings.json", download.Content.Headers.ContentDisposition?.ToString() ?? string.Join("", download.Headers.GetValues("Content-Disposition")));
        var file = JsonNode.Parse(await download.Content.ReadAsStringAsync())!.AsObject();
        Assert.Equal("forbid", file["_override"]!.GetValue<string>());
        Assert.Equal("C:\\data", file["dataFolder"]!.GetValue<string>());
        Assert.False(file["server"]!.AsObject().ContainsKey("password"));
        Assert.Equal("http://localhost", file["server"]!["url"]!.GetValue<string>());
    }

    [Fact]
    public async Task CheckUserFollowsTheCyveTorAccounts()
    {
        using var server = new TestServer();
        server.AddUser("Carol");
        var locked = server.AddUser("Dave");
        using (var scope = server.Scope())
            await scope.Resolve<Oblatix.CyveTor.Shared.Users.IUserDatabase>().SaveAsync(locked with { LockSecret = "hash" }, default);
        var client = server.Client();

        // The user name matches regardless of case.
        Assert.Equal("\"Valid\"", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=CAROL"));
        Assert.Equal("\"Locked\"", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=dave"));
        Assert.Equal("\"Invalid\"", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=erin"));
        // An empty name is answered as Invalid, not as an error.
        Assert.Equal("\"Invalid\"", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername="));
    }

    [Fact]
    public async Task UnderWindowsAuthenticationCheckUserCannotValidateHere()
    {
        using var server = new TestServer(null, ("AuthenticationType", "Windows"));
        var client = server.Client();

        // %5C is a backslash, so the name is DOMAIN\bob. Even with a password and the update flag,
        // the answer is Invalid.
        Assert.Equal("\"Invalid\"", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=DOMAIN%5Cbob&clientPassword=x&updateClientPassword=true"));
        Assert.Equal("\"Invalid\"", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=bob"));
    }

    [Fact]
    public async Task AUserWithoutTheOperationIsRefused()
    {
        using var server = new TestServer();
        server.AddUser("Bob", "bob-secret");
        var client = server.Client("bob", "bob-secret");

        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/setup/checkUser?clientUsername=bob")).StatusCode);
        // The refusals wrote nothing: the settings file was never created.
        Assert.False(File.Exists(Path.Combine(server.DataDir, "settings", "Global-global.json")));
    }
}
