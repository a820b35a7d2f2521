/*
 * Keeps the server's users as one list in a JSON file store and serves the user database interface
 * from it. Every read goes through Users(), which adds the admin account (id 1) to the store when
 * it is missing, so AdminUser and all queries see it. Writes run inside the store's Update
 * callback, which changes the list and returns the user or count the caller gets back.
 * UserDatabaseQuery filters that list: its conditions combine with AND, and a null condition
 * filters nothing. New users get the highest stored id plus one, and the admin is added first, so
 * their ids start at 2.
 */
using Microsoft.Extensions.Configuration;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Database;

namespace Oblatix.CyveTor.Shared.Users;

public record UserDatabaseQuery
{
    /// <summary>
    /// All keeps archived users but drops users marked as deleted, because IncludeMarkedAsDeleted
    /// defaults to false. So GetAllUsersAsync never returns a deleted user.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new();

    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    /// <summary>
    /// Null means any id. An empty array matches no user, and GetUsersAsync passes an empty array
    /// when it is called with no ids.
    /// </summary>
    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }

    /// <summary>
    /// with makes a copy of the query, so these helpers never change the shared All instance.
    /// </summary>
    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    /// <summary>
    /// Example: a deleted user with id 4 matches All.WithUserId(4) only if IncludeMarkedAsDeleted
    /// is set to true. UserType and UserKey are compared with ==, so case counts.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (IncludeArchived || !user.Archived)
        && (IncludeMarkedAsDeleted || !user.Deleted)
        && (UserIds is null || UserIds.Contains(user.UserId))
        && (UserType is null || user.UserType == UserType)
        && (UserKey is null || user.UserKey == UserKey);
}

public interface IUserDatabase
{
    /// <summary>
    /// The admin account: user id 1, user name admin.
    /// </summary>
    ServerUser AdminUser { get; }

    AsyncLockWithKey UserLock { get; }

    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<IEnumerable<ServerUser>> GetAllClientsAsync(CancellationToken cancellationToken);

    Task<ServerUser> AddAsync(ServerUser user, CancellationToken cancellationToken);

    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task SaveChangesAsync(CancellationToken cancellationToken);

    Task UpdateUntrackedAndCategoryizedTimeAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Users in users.json under the data folder. When the file holds no user with id 1, the admin
/// account is added with the password of the setting AdminPassword.
/// </summary>
public class UserDatabase(GlobalAppSettings settings, IConfiguration configuration, PasswordHasher passwordHasher) : IUserDatabase
{
    public const int AdminUserId = 1;

    private readonly JsonFileStore<List<ServerUser>> _store = new(settings, "users.json");

    /// <summary>
    /// Users() adds the admin first when it is missing, so Single finds it. Two stored users with
    /// id 1 would make Single throw.
    /// </summary>
    public ServerUser AdminUser => Users().Single(user => user.UserId == AdminUserId);

    public AsyncLockWithKey UserLock { get; } = new(true);

    /// <summary>
    /// Filters the list as it stands at the time of the call. The task is already complete when it
    /// is returned.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(Users().Where(query.Matches).ToArray());

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    /// <summary>
    /// Unlike GetAsync, this result is not turned into an array. The Where filter runs only when
    /// the caller enumerates the result, over the list that Users() returned.
    /// </summary>
    public Task<IEnumerable<ServerUser>> GetAllClientsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Users().Where(user => user.IsClient && !user.Deleted));

    /// <summary>
    /// The id on the incoming user is ignored, and Add gives it a new one.
    /// </summary>
    public Task<ServerUser> AddAsync(ServerUser user, CancellationToken cancellationToken) =>
        Task.FromResult(_store.Update(users => Add(users, user)));

    /// <summary>
    /// Replaces the user with the same id; a user without an id is added.
    /// </summary>
    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) =>
        Task.FromResult(_store.Update(users =>
        {
            // Id 0, or an id that is not in the store, both go to Add, which assigns a new id.
            // Example: saving a user with id 7 into stored ids 1, 2 and 5 stores it as 6, not 7.
            int index = users.FindIndex(stored => stored.UserId == user.UserId);
            if (user.UserId == 0 || index < 0)
                return Add(users, user);
            // Replaces the stored entry in place, so the user keeps its position in the list.
            users[index] = user;
            return user;
        }));

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Removes every entry with that id, or none. Removing id 1 lasts only until the next read,
        // when Users() adds the admin again with a new hash of AdminPassword.
        _store.Update(users => users.RemoveAll(user => user.UserId == userId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every change is written when it is made, so there is nothing left to save.
    /// </summary>
    public Task SaveChangesAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The untracked and categorized time totals belong to the tracked time, which this part of
    /// the server does not hold, so there is nothing to recompute here.
    /// </summary>
    public Task UpdateUntrackedAndCategoryizedTimeAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private List<ServerUser> Users()
    {
        // Reads first and calls Update only when the admin is missing, so ordinary reads skip
        // Update.
        var users = _store.Read();
        return users.Any(user => user.UserId == AdminUserId) ? users : _store.Update(stored =>
        {
            AddAdminIfMissing(stored);
            // The list handed back is a copy made inside Update, after the admin has been added.
            return stored.ToList();
        });
    }

    private void AddAdminIfMissing(List<ServerUser> users)
    {
        if (users.Any(user => user.UserId == AdminUserId))
            return;

        // A missing or empty AdminPassword leaves the admin with a null Password, not a hash of an
        // empty string.
        string? password = configuration["AdminPassword"];
        users.Add(new ServerUser
        {
            UserId = AdminUserId,
            UserType = "CyveTor",
            UserKey = "admin",
            Username = "admin",
            DisplayName = "Administrator",
            Password = string.IsNullOrEmpty(password) ? null : passwordHasher.HashPassword(password)
        });
    }

    private ServerUser Add(List<ServerUser> users, ServerUser user)
    {
        // Adds the admin first so that Max never runs on an empty list, which would throw, and so
        // that new ids start above 1. In an empty store, the first user added gets id 2.
        AddAdminIfMissing(users);
        var added = user with { UserId = users.Max(stored => stored.UserId) + 1 };
        users.Add(added);
        return added;
    }
}
