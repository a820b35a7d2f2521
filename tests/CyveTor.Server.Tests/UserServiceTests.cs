/*
 * Runs UserService in the admin's scope against a fresh data folder and checks its effects on the
 * stored users and the JSON data files. The tests cover creating users from sources, the licence
 * limit, the data a first user brings, lock and password-reset secrets, email and mail-error
 * changes, allowed operations and the renaming of duplicate usernames. Stored reads a user back
 * including users marked as deleted. The CyveTorUser helper builds requests with only the secrets
 * a step needs.
 */
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Tests;

public class UserServiceTests
{
    /// <summary>
    /// Positional arguments: username, display name (username plus " Person"), password, token,
    /// cookie secret, lock secret and reset secret. Fields not given are passed as null.
    /// </summary>
    private static CyveTorUser CyveTorUser(string username, string? password = null, string? token = null, string? cookie = null, string? lockSecret = null, string? resetSecret = null) =>
        new(username, username + " Person", password!, token!, cookie!, lockSecret!, resetSecret!);

    /// <summary>
    /// IncludeMarkedAsDeleted makes sure a user is found whatever its deleted mark.
    /// </summary>
    private static async Task<ServerUser> Stored(TestServer.UserScope scope, int userId) =>
        (await scope.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, default)).Single();

    private static JsonArray Data(TestServer server, string fileName) => JsonNode.Parse(server.ReadData(fileName))!.AsArray();

    /// <summary>
    /// Without a licence a newly created user comes out archived. A second call with the same
    /// source returns the same id with IsUserCreated false. The batch returns the users in input
    /// order, each with its own spelling. A CyveTorUser that does not exist is not created: it
    /// throws UserNotFoundException.
    /// </summary>
    [Fact]
    public async Task GetOrCreateCreatesNewSourcesAndReturnsExistingOnes()
    {
        using var server = new TestServer();
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();

        var created = await service.GetOrCreateUserAsync(new UserSource("Alice"), default);
        var again = await service.GetOrCreateUserAsync(new UserSource("Alice"), default);
        var users = await service.GetOrCreateUsersAsync([new UserSource("Zed"), new UserSource("alice"), new UserSource("Bea")], default);

        Assert.True(created.IsUserCreated);
        Assert.True(created.ServerUser.Archived);
        Assert.False(again.IsUserCreated);
        Assert.Equal(created.ServerUser.UserId, again.ServerUser.UserId);
        Assert.Equal(["Zed", "alice", "Bea"], users.Select(user => user.Username));
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.GetOrCreateUserAsync(CyveTorUser("nobody"), default));
    }

    /// <summary>
    /// Without a licence, and with the stored licence while the admin is still unarchived, the
    /// limit check is false. After the admin is archived it is true. Then only the first newly
    /// created user is unarchived, and the next one is archived again.
    /// </summary>
    [Fact]
    public async Task TheUserLimitFollowsTheStoredLicenceAndCountsOnlyUnarchivedUsers()
    {
        using var server = new TestServer();
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();
        var admin = scope.Resolve<IUserDatabase>().AdminUser;

        Assert.False(await service.CheckUserLimitAsync(default));
        server.WriteData("settings/Global-global.json", """{"clientSettings":{"licensing":{"license":"Acme|KEY"}}}""");
        Assert.False(await service.CheckUserLimitAsync(default));

        await scope.Resolve<IUserDatabase>().SaveAsync(admin.Archive(), default);
        Assert.True(await service.CheckUserLimitAsync(default));
        Assert.False((await service.GetOrCreateUserAsync(new UserSource("Alice"), default)).ServerUser.Archived);
        Assert.True((await service.GetOrCreateUserAsync(new UserSource("Bob"), default)).ServerUser.Archived);
    }

    /// <summary>
    /// The admin is id 1 and row 0 of users.json, so the first real user is id 2 at row 1. That
    /// user creates the two leave types, two leave-type settings (one default), one tag combination
    /// list and one allowance, and no timelines file. A later user adds its own allowance and tag
    /// list, but no new leave-type settings.
    /// </summary>
    [Fact]
    public async Task TheFirstRealUserGetsTheDefaultsAndLaterUsersGoThroughTheSettingsUpdaters()
    {
        using var server = new TestServer();
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();

        var first = await service.CreateUserAsync(CyveTorUser("First"), default);
        Assert.Equal(2, first.UserId);
        Assert.Equal("First Person", first.DisplayName);
        Assert.Equal("First Person", Data(server, "users.json")[1]!["displayName"]!.GetValue<string>());
        Assert.Equal(["OtherLeave", "AnnualLeave"], Data(server, "leaveTypes.json").Select(type => type!["id"]!.GetValue<string>()));
        Assert.Equal([true, false], Data(server, "userLeaveTypeSettings.json").Select(settings => settings!["isDefault"]!.GetValue<bool>()));
        Assert.Single(Data(server, "tagCombinationLists.json"));
        Assert.Single(Data(server, "annualLeave.json"));
        Assert.False(File.Exists(Path.Combine(server.DataDir, "timelines.json")));

        var later = await service.CreateUserAsync(CyveTorUser("Later"), default);
        Assert.Equal([2, 3], Data(server, "annualLeave.json").Select(allowance => allowance!["userId"]!.GetValue<int>()));
        Assert.Equal([2, 3], Data(server, "tagCombinationLists.json").Select(list => list!["userId"]!.GetValue<int>()));
        Assert.Equal(2, Data(server, "userLeaveTypeSettings.json").Count);
        Assert.Equal(3, later.UserId);
    }

    /// <summary>
    /// Locking without a lock secret throws ArgumentException. The secret is stored as
    /// SecretHasher.Hash of the value sent. Unlocking with the raw secret returns null. It succeeds
    /// only with HashForComparison of the stored value, and then clears the lock, hashes the new
    /// password and stores the token hashed.
    /// </summary>
    [Fact]
    public async Task LockingAndUnlockingGoByTheLockSecret()
    {
        using var server = new TestServer();
        var bob = server.AddUser("Bob");
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();

        await Assert.ThrowsAsync<ArgumentException>(() => service.LockUserAsync(CyveTorUser("bob"), default));
        var locked = await service.LockUserAsync(CyveTorUser("bob", lockSecret: "lock"), default);
        Assert.Equal(SecretHasher.Hash("lock"), locked.LockSecret);

        Assert.Null(await service.UnlockUserAsync(CyveTorUser("bob", "new", "t", "c", lockSecret: "lock"), default));
        var unlocked = await service.UnlockUserAsync(CyveTorUser("bob", "new", "t", "c", lockSecret: SecretHasher.HashForComparison(locked.LockSecret!)), default);
        Assert.Null(unlocked.LockSecret);
        Assert.True(scope.Resolve<PasswordHasher>().VerifyPassword("new", unlocked.Password));
        Assert.Equal(SecretHasher.Hash("t"), (await Stored(scope, bob.UserId)).Token);
    }

    /// <summary>
    /// The first ForgetPasswordAsync call, with no PasswordResetDate, throws ArgumentException; the
    /// second sets one and is accepted. Only Hash of the reset secret is stored. ResetPasswordAsync
    /// throws without a cookie secret, returns null for the raw secret and succeeds with HashSecret
    /// of the stored value. It then clears the secret and stores HashToken of the token. The hard
    /// reset needs both token and cookie, and the plain password never reaches users.json.
    /// </summary>
    [Fact]
    public async Task PasswordResetsStoreHashesOnly()
    {
        using var server = new TestServer();
        var bob = server.AddUser("Bob");
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();

        await Assert.ThrowsAsync<ArgumentException>(() => service.ForgetPasswordAsync(CyveTorUser("bob", resetSecret: "reset"), default));
        var forgotten = await service.ForgetPasswordAsync(new CyveTorUser("bob", "", "", "", "", "", "reset") { PasswordResetDate = DateTime.UtcNow }, default);
        Assert.Equal(SecretHasher.Hash("reset"), forgotten.PasswordResetSecret);

        await Assert.ThrowsAsync<ArgumentException>(() => service.ResetPasswordAsync(CyveTorUser("bob", "pw", "t", resetSecret: "x"), default));
        Assert.Null(await service.ResetPasswordAsync(CyveTorUser("bob", "pw", "t", "c", resetSecret: "reset"), default));
        var reset = await service.ResetPasswordAsync(CyveTorUser("bob", "pw", "t", "c", resetSecret: SecretHasher.HashSecret(forgotten.PasswordResetSecret!)), default);
        Assert.Null(reset!.PasswordResetSecret);
        Assert.Equal(SecretHasher.HashToken("t"), reset.Token);
        Assert.True(scope.Resolve<PasswordHasher>().VerifyPassword("pw", reset.Password));

        await Assert.ThrowsAsync<ArgumentException>(() => service.ResetPasswordHardAsync(CyveTorUser("bob", "pw2"), default));
        var hard = await service.ResetPasswordHardAsync(CyveTorUser("bob", "pw2", "t2", "c2"), default);
        Assert.Equal(SecretHasher.Hash("c2"), hard.CookieSecret);
        Assert.DoesNotContain("pw2", server.ReadData("users.json"));
        Assert.Equal(bob.UserId, hard.UserId);
    }

    /// <summary>
    /// A Windows user is added straight through the database so that operations limited to CyveTor
    /// users can be tried on it.
    /// </summary>
    [Fact]
    public async Task EmailMailErrorAndPrimaryTeamAreChanged()
    {
        using var server = new TestServer();
        var bob = server.AddUser("Bob");
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();
        var database = scope.Resolve<IUserDatabase>();
        var windowsUser = await database.AddAsync(new ServerUser { UserType = "Windows", UserKey = "S-1", Username = "win" }, default);

        // The new address becomes both Username and UserKey, and the token is replaced.
        await service.ChangeUserEmailAsync(bob.UserId, "bob@example.com", default);
        var changed = await Stored(scope, bob.UserId);
        Assert.Equal(("bob@example.com", "bob@example.com"), (changed.Username, changed.UserKey));
        Assert.NotEqual(bob.Token, changed.Token);
        // A Windows user gives UserNotFoundException, while an id with no user at all gives
        // NotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.ChangeUserEmailAsync(windowsUser.UserId, "w@example.com", default));
        await Assert.ThrowsAsync<NotFoundException>(() => service.ChangeUserEmailAsync(99, "x@example.com", default));

        // A mail error is refused for the Windows user and for the unlocked CyveTor user. It is
        // accepted only after the user has been saved locked.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(windowsUser.UserId, "bounced", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(bob.UserId, "bounced", default));
        await database.SaveAsync(changed.Lock("hash"), default);
        await service.SetMailErrorAsync(bob.UserId, "bounced", default);
        Assert.Equal("bounced", (await Stored(scope, bob.UserId)).MailError);

        // The team id is stored as given; no team with id 4 exists in this data.
        await service.SetPrimaryTeamAsync(bob.UserId, 4, default);
        Assert.Equal(4, (await Stored(scope, bob.UserId)).PrimaryTeamId);
    }

    /// <summary>
    /// The users are built in memory and never stored; only their ids, types and flags matter here.
    /// Acting user 1 (the admin) on internal user 5 gets four operations. User 5 acting on itself
    /// can only be renamed. The inactive demo Windows user can only be read, and the archived user
    /// loses CanSetUserPassword.
    /// </summary>
    [Fact]
    public async Task AllowedOperationsFollowTheCurrentUserAndTheUser()
    {
        using var server = new TestServer();
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();
        var internalUser = new ServerUser { UserId = 5, UserType = "CyveTor" };
        var demo = new ServerUser { UserId = 6, UserType = "Windows", Sid = "S-1", IsDemo = true, Active = false };
        var archived = new ServerUser { UserId = 7, UserType = "CyveTor", Archived = true };

        // Order() sorts the actual operations, so the expected list is written in that sorted
        // order.
        Assert.Equal([ServerUserOperation.CanReadServerUser, ServerUserOperation.CanSetUserPassword, ServerUserOperation.CanSendPasswordResetLink, ServerUserOperation.CanBeRenamed],
            (await ((IUserService)service).GetAllowedOperationsAsync(internalUser, 1)).Order());
        Assert.Equal([ServerUserOperation.CanBeRenamed], await ((IUserService)service).GetAllowedOperationsAsync(internalUser, 5));
        Assert.Equal([ServerUserOperation.CanReadServerUser], (await service.GetAllowedOperationsAsync([demo], 1))[6]);

        var batch = await service.GetUsersOperationsAsync([internalUser, demo, archived], 1, default);
        Assert.Contains(ServerUserOperation.CanSetUserPassword, batch[5]);
        Assert.DoesNotContain(ServerUserOperation.CanSetUserPassword, batch[7]);
        Assert.Equal([ServerUserOperation.CanReadServerUser], batch[6]);
        Assert.True(await service.HasUserPermissionAsync(1, internalUser, ServerUserOperation.CanBeRenamed, default));
        Assert.False(await service.HasUserPermissionAsync(5, internalUser, ServerUserOperation.CanReadServerUser, default));
    }

    /// <summary>
    /// Three users whose names differ only in case: the first keeps "Ann", the second becomes
    /// "ann_old" and the third "ANN_old1", while "admin" is unchanged. The name update for user 2,
    /// a CyveTor user, leaves "Ann" as it is.
    /// </summary>
    [Fact]
    public async Task DuplicateUsernamesAreRenamedWithOldSuffixes()
    {
        using var server = new TestServer();
        server.AddUser("Ann");
        server.AddUser("ann");
        server.AddUser("ANN");
        using var scope = server.Scope();
        var service = scope.Resolve<UserService>();

        await service.RenameDuplicateUsernames();
        await service.UpdateNameFromActiveDirectoryAsync(await Stored(scope, 2), default);

        Assert.Equal(["admin", "Ann", "ann_old", "ANN_old1"], (await scope.Resolve<IUserDatabase>().GetAllUsersAsync(default)).Select(user => user.Username));
    }
}
