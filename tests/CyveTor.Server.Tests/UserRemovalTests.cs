/*
 * Checks what happens to a user's data when the account is deleted, marked as deleted or
 * deactivated, and which users VisibleUsersChecker returns. The seeding helper writes every data
 * file with one record for the removed user and one for the admin (user 1). UserIds walks the
 * parsed JSON and collects every id under the user-id property names. AssertNoReferencesTo then
 * requires each file to have lost the removed user while still holding user 1.
 */
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Tests;

public class UserRemovalTests
{
    /// <summary>
    /// Uses $$ raw strings so that {{userId}} is filled in while single braces stay JSON. Besides
    /// the shared files, it writes the user's own settings file and a screenshot under
    /// Screenshots/{userId}.
    /// </summary>
    private static TestServer ServerWithReferencesTo(int userId)
    {
        var server = new TestServer();
        server.WriteData("serverRoles.json", $$"""{"roles":[{"roleId":"r","userIds":[{{userId}},1]}]}""");
        server.WriteData("leave.json", $$"""[{"userId":{{userId}},"leaveTypeId":"AnnualLeave","date":"2025-01-02","days":1},{"userId":1,"leaveTypeId":"AnnualLeave","date":"2025-01-02","days":1}]""");
        server.WriteData("notifications.json", $$"""[{"id":1,"userId":{{userId}},"text":"a"},{"id":2,"userId":1,"text":"b"}]""");
        server.WriteData("annualLeave.json", $$"""[{"id":1,"year":2025,"userId":{{userId}},"days":20},{"id":2,"year":2025,"userId":1,"days":20}]""");
        server.WriteData("teams.json", $$"""[{"id":1,"name":"T","members":[{"userId":{{userId}}},{"userId":1}]}]""");
        server.WriteData("assignments.json", $$"""[{"id":1,"name":"a","resources":[{{userId}}]},{"id":2,"name":"b","resources":[1]}]""");
        server.WriteData("timelines.json", $$"""[{"timelineKey":"t{{userId}}","ownerId":{{userId}},"schemaName":"Work","tags":[]},{"timelineKey":"t1","ownerId":1,"schemaName":"Work","tags":[]}]""");
        server.WriteData("settings/Global-global.json", $$"""{"workTimeCustomWorkTime":[{"userId":{{userId}},"hoursPerDay":6},{"userId":1,"hoursPerDay":7}]}""");
        server.WriteData($"settings/User-{userId}.json", """{"theme":"dark"}""");
        server.WriteData($"Screenshots/{userId}/shot.png", "png");
        return server;
    }

    /// <summary>
    /// Recurses through objects and arrays. "userId" and "ownerId" add one integer, and "userIds"
    /// and "resources" add every element of their array; any other property is searched further
    /// down. For the teams data, members [{userId:2},{userId:1}] yields 2 and 1, while "id" values
    /// are not counted.
    /// </summary>
    private static IEnumerable<int> UserIds(JsonNode? node) => node switch
    {
        JsonObject data => data.SelectMany(property => property.Key switch
        {
            "userId" or "ownerId" => [property.Value!.GetValue<int>()],
            "userIds" or "resources" => property.Value!.AsArray().Select(id => id!.GetValue<int>()),
            _ => UserIds(property.Value)
        }),
        JsonArray items => items.SelectMany(UserIds),
        _ => []
    };

    private static int[] UserIdsIn(TestServer server, string fileName) => UserIds(JsonNode.Parse(server.ReadData(fileName))).ToArray();

    /// <summary>
    /// Each file must keep user 1, so removal has to drop only the matching records and not clear
    /// the file. The user's settings file must remain as "{}" rather than be deleted, and the
    /// screenshot folder must be gone.
    /// </summary>
    private static void AssertNoReferencesTo(TestServer server, int userId)
    {
        foreach (var fileName in new[] { "leave.json", "notifications.json", "annualLeave.json", "assignments.json", "timelines.json", "serverRoles.json", "teams.json", "settings/Global-global.json", "users.json" })
        {
            Assert.DoesNotContain(userId, UserIdsIn(server, fileName));
            Assert.Contains(1, UserIdsIn(server, fileName));
        }
        Assert.Equal("{}", server.ReadData($"settings/User-{userId}.json"));
        Assert.False(Directory.Exists(Path.Combine(server.DataDir, "Screenshots", userId.ToString())));
    }

    [Fact]
    public async Task DeleteRemovesEveryReferenceAndThenTheAccount()
    {
        // The first user added after the admin gets id 2, which matches the references seeded
        // here.
        using var server = ServerWithReferencesTo(2);
        var bob = server.AddUser("Bob");
        using (var scope = server.Scope())
            await scope.Resolve<UserService>().Delete(bob.UserId, default);

        AssertNoReferencesTo(server, 2);
    }

    [Fact]
    public async Task MarkedUsersLoseTheirReferencesLater()
    {
        using var server = ServerWithReferencesTo(2);
        var bob = server.AddUser("Bob");
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();

        // DeleteAsync only marks the user. A normal query no longer returns the user, but
        // leave.json still names them until RemoveAllDeletedUserReferencesAsync runs.
        await service.DeleteAsync(bob.UserId, default);
        Assert.Empty(await scope.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(2), default));
        Assert.Contains(2, UserIdsIn(server, "leave.json"));

        await service.RemoveAllDeletedUserReferencesAsync(default);
        AssertNoReferencesTo(server, 2);
    }

    [Fact]
    public async Task DeleteUserDeactivates()
    {
        using var server = new TestServer();
        var bob = server.AddUser("Bob");
        using var scope = server.Scope();

        // Deactivation keeps the record: the same query still finds exactly one user, now
        // inactive.
        var deactivated = await scope.Resolve<UserService>().DeleteUserAsync(bob, default);

        Assert.False(deactivated!.Active);
        Assert.False((await scope.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(bob.UserId), default)).Single().Active);
    }

    /// <summary>
    /// Admin, Bob, Carol and Dave make four users, and the admin sees all of them. An empty list of
    /// ids gives an empty result. Bob manages the team and sees himself and Carol; Carol is a plain
    /// member and sees only herself. Once multitenancy is enabled in the global settings, Bob sees
    /// only himself.
    /// </summary>
    [Fact]
    public async Task VisibleUsersAreAllForTheAdminAndOneselfWithManagedTeamMembersOtherwise()
    {
        using var server = new TestServer();
        var bob = server.AddUser("Bob");
        var carol = server.AddUser("Carol");
        server.AddUser("Dave");
        // Written after the server has started; the next scopes still see the team.
        server.WriteData("teams.json", $$"""[{"id":1,"name":"T","members":[{"userId":{{bob.UserId}},"isManager":true},{"userId":{{carol.UserId}}}]}]""");

        using (var scope = server.Scope())
        {
            Assert.Equal(4, (await scope.Resolve<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync()).Length);
            Assert.Empty(await scope.Resolve<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync([]));
        }

        using (var scope = server.Scope(bob))
            Assert.Equal(["Bob", "Carol"], (await scope.Resolve<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync()).Select(user => user.Username));
        using (var scope = server.Scope(carol))
            Assert.Equal(["Carol"], (await scope.Resolve<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync()).Select(user => user.Username));

        // Set after the earlier scopes have ended, so only the scope after this line runs with
        // multitenancy enabled.
        server.WriteData("settings/Global-global.json", """{"multitenancyEnabled":true}""");
        using (var scope = server.Scope(bob))
            Assert.Equal(["Bob"], (await scope.Resolve<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync()).Select(user => user.Username));
    }
}
