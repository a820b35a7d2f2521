using System.Net;

namespace CyveTor.Server.Tests;

public class AuthenticationTests
{
    [Fact]
    public async Task TheBasicSchemeLetsOnlyTheRightPasswordIn()
    {
        using var server = new TestServer();
        server.AddUser("Bob", "bob-secret");

        Assert.Equal(HttpStatusCode.OK, (await server.Client().GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("admin", "wrong").GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("nobody", "bob-secret").GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("bob", "bob-secret").GetAsync("ui-api/screenshotsSettings")).StatusCode);
    }
}
