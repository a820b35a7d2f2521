/*
 * Creates user source objects and works out which operations the current user may perform on each
 * of a set of server users. GetAllowedOperationsAsync asks CheckAllowedOperationsAsync about four
 * operations for each user. It adds CanReadServerUser from a single check of the current user
 * against itself. Each per-user call repeats that same self-check before its switch decides.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public IUserSource CreateUserSource(
        string username,
        string displayName = default,
        string password = default,
        string token = default,
        string cookieSecret = default,
        string lockSecret = default,
        string passwordResetSecret = default)
    {
        // Passes every argument straight through, so optional values left unset reach CyveTorUser
        // as null.
        return new CyveTorUser(
            username,
            displayName,
            password,
            token,
            cookieSecret,
            lockSecret,
            passwordResetSecret);
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        // Runs once, before the loop, and alone decides whether CanReadServerUser is added for
        // every user. With an empty users sequence it still runs, and an empty dictionary is
        // returned.
        var currentUserIsAdmin = await this.CheckAllowedOperationsAsync(
            currentUserId,
            currentUserId,
            ServerUserOperation.CanReadServerUser,
            cancellationToken);

        var result = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
        foreach (var user in users)
        {
            var userOperations = new HashSet<ServerUserOperation>();
            var setPasswordAllowed =
                await this.CheckAllowedOperationsAsync(
                    user,
                    currentUserId,
                    ServerUserOperation.CanSetUserPassword,
                    cancellationToken);
            var sendPasswordResetLinkAllowed =
                await this.CheckAllowedOperationsAsync(
                    user,
                    currentUserId,
                    ServerUserOperation.CanSendPasswordResetLink,
                    cancellationToken);
            var isDemo =
                await this.CheckAllowedOperationsAsync(
                    user,
                    currentUserId,
                    ServerUserOperation.IsDemo,
                    cancellationToken);
            var canBeRenamed =
                await this.CheckAllowedOperationsAsync(
                    user,
                    currentUserId,
                    ServerUserOperation.CanBeRenamed,
                    cancellationToken);
            if (currentUserIsAdmin)
            {
                userOperations.Add(ServerUserOperation.CanReadServerUser);
            }

            if (setPasswordAllowed)
            {
                userOperations.Add(ServerUserOperation.CanSetUserPassword);
            }

            if (sendPasswordResetLinkAllowed)
            {
                userOperations.Add(ServerUserOperation.CanSendPasswordResetLink);
            }

            if (isDemo)
            {
                userOperations.Add(ServerUserOperation.IsDemo);
            }

            if (canBeRenamed)
            {
                userOperations.Add(ServerUserOperation.CanBeRenamed);
            }

            // Indexer assignment, so a duplicate UserId replaces the earlier entry instead of
            // throwing; the last such user wins.
            result[user.UserId] = userOperations;
        }

        return result;
    }

    public async Task<bool> CheckAllowedOperationsAsync(
        ServerUser user,
        int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        // Same self-check as in GetAllowedOperationsAsync; here it gates only the two password
        // operations.
        var currentUserIsAdmin = await this.CheckAllowedOperationsAsync(
            currentUserId,
            currentUserId,
            ServerUserOperation.CanReadServerUser,
            cancellationToken);
        // A case returns false only when its when-guard holds; otherwise control reaches default
        // and the result is true, as it is for CanReadServerUser and any other operation. For
        // example, CanSendPasswordResetLink with a passing self-check and an internal, active user
        // yields true, while the same user with IsInternal false yields false.
        switch (serverUserOperation)
        {
            // An inactive demo user blocks setting a password even when the self-check passes; an
            // active demo user or an inactive non-demo user does not.
            case ServerUserOperation.CanSetUserPassword when
                !currentUserIsAdmin || user is { Active: false, IsDemo: true }:
            case ServerUserOperation.CanSendPasswordResetLink
                when !currentUserIsAdmin || user is not { IsInternal: true, Active: true }:
            case ServerUserOperation.IsDemo when user is not { IsDemo: true, Deleted: false, Active: true }:
            // Renaming needs an internal user with IsAdSynced false; this and the IsDemo case
            // ignore the self-check entirely.
            case ServerUserOperation.CanBeRenamed when user is not { IsInternal: true, IsAdSynced: false }:
                return false;
            default:
                return true;
        }
    }
}
