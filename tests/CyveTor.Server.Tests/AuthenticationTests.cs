/*
 * Tests Basic sign-in end to end against a TestServer. Wrong or unknown credentials get 401, while
 * the right password for a user without the right gets 403. The second test writes users.json by
 * hand with a PBKDF2 password and no admin, then checks that the admin is added beside the stored
 * users.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CyveTor.Server.Tests;

public class AuthenticationTests
{
    [Fact]
    public async Task TheBasicSchemeLetsOnlyTheRightPasswordIn()
    {
        using var server = new TestServer();
        // Bob's key is lower-cased, so signing in as bob reaches the account. Getting 403 rather
        // than 401 shows the password was accepted and only the right was missing.
        server.AddUser("Bob", "bob-secret");

        Assert.Equal(HttpStatusCode.OK, (await server.Client().GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("admin", "wrong").GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("nobody", "bob-secret").GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("bob", "bob-secret").GetAsync("ui-api/screenshotsSettings")).StatusCode);
    }

    [Fact]
    public async Task AHandWrittenUsersFileWithoutTheAdminGetsTheAdminAdded()
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        // Builds the salt:hash form, both parts in Base64: PBKDF2 with SHA-256 and 100,000
        // iterations over a 16-byte salt, giving 32 bytes.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("carol-secret"), salt, 100_000, HashAlgorithmName.SHA256, 32);
        using var server = new TestServer();
        server.WriteData("users.json", $$"""
            [{"userId":2,"userType":"CyveTor","userKey":"carol","username":"Carol","password":"{{Convert.ToBase64String(salt)}}:{{Convert.ToBase64String(hash)}}"},
             {"userId":3,"userType":"CyveTor","userKey":"dave","username":"Dave"}]
            """);

        Assert.Equal(HttpStatusCode.OK, (await server.Client().GetAsync("ui-api/screenshotsSettings")).StatusCode);
        // Forbidden rather than Unauthorized, so the hand-written hash was accepted.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("carol", "carol-secret").GetAsync("ui-api/screenshotsSettings")).StatusCode);
        var users = JsonNode.Parse(server.ReadData("users.json"))!.AsArray();
        // Ids 2 and 3 are kept and id 1 is added. The ids are sorted, so the order in the file
        // does not matter.
        Assert.Equal([1, 2, 3], users.Select(user => user!["userId"]!.GetValue<int>()).Order());
    }
}
