using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken);
}

public record GetOrCreateUserResult(ServerUser ServerUser, bool IsUserCreated);

/// <summary>
/// What the current user may do with a user. Only the admin account reads users and sets
/// passwords, and passwords exist only under CyveTor authentication. An archived user gets a
/// password only while the licence has room for another user.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool belowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> GetOperations(ServerUser user)
    {
        bool currentUserIsAdmin = currentUserId == UserDatabase.AdminUserId;
        bool passwords = currentUserIsAdmin && authenticationType == "CyveTor";
        var operations = new HashSet<ServerUserOperation>();

        if (currentUserIsAdmin)
            operations.Add(ServerUserOperation.CanReadServerUser);
        if (passwords && user is not { Active: false, IsDemo: true } && (!user.Archived || belowLicenseLimit))
            operations.Add(ServerUserOperation.CanSetUserPassword);
        if (passwords && user is { IsInternal: true, Active: true })
            operations.Add(ServerUserOperation.CanSendPasswordResetLink);
        if (user is { IsDemo: true, Deleted: false, Active: true })
            operations.Add(ServerUserOperation.IsDemo);
        if (user is { IsInternal: true, IsAdSynced: false })
            operations.Add(ServerUserOperation.CanBeRenamed);

        return operations;
    }
}

/// <summary>
/// The operations of many users, each user's worked out once.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    private readonly Dictionary<ServerUser, IReadOnlySet<ServerUserOperation>> _operations = new();

    public IReadOnlySet<ServerUserOperation> GetOperations(ServerUser user) =>
        _operations.TryGetValue(user, out var operations) ? operations : _operations[user] = userAllowedOperationsBuilder.GetOperations(user);
}
