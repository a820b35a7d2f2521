/*
 * Decides which users the current user may see, optionally narrowed to a list of ids. A null list
 * means all users, and an empty list returns nothing without any lookup. With multitenancy
 * enabled, the current user is the only candidate. Otherwise users are loaded from the database.
 * They are returned whole when the token authorizes ViewUsers; if not, they are filtered to the
 * current user plus the team members the current user may view.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        var users = await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);

        return users;
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
    {
        // A non-null empty list short-circuits here, while null passes through and means every
        // user.
        if (userIdsToCheck?.Length == 0)
        {
            return [];
        }

        // No database or token check is made here. The result is the current user when ids is null
        // or contains that id, and empty otherwise.
        if (_multitenancySettings.Enabled)
        {
            return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ?
                [
                    _userAccessor.User
                ]
                :
                [
                ];
        }

        // Asking only about oneself returns the current user without a load or a permission check.
        // For example, ids [7] with current id 7 returns that user.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            return
            [
                _userAccessor.User,
            ];
        }

        var users = userIdsToCheck == null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        var otherTeamMembersCurrentUserIsAuthorized = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
        // The current user's own id is added, so that user passes the filter whenever loaded.
        // Requested ids that the database did not return are dropped, because the filter runs over
        // loaded users.
        var returnUserIds = otherTeamMembersCurrentUserIsAuthorized.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
