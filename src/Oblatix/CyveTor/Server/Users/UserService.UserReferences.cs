/*
 * Removes a user's data from the server's stores and then deletes the user record itself. Inside a
 * context scope built for that user it clears timelines, server roles, leaves, notifications and
 * any annual-leave type that lists the user; with multitenancy enabled it also wipes tenant-wide
 * leave types, tag combination lists and assignments. After the scope it strips the user from
 * teams, deletes custom work time, screenshots and user-scoped settings, and without multitenancy
 * removes only assignments naming the user.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timeline;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Settings;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllUserReferences)}");

        // Calls in this block run under a context for the user being removed, with
        // AuthorizationToken.NotSet and the user's settings scope; the steps after the block run
        // once this scope is disposed.
        using (_userContextScopeFactory.Create(
            new UserContext(
                user,
                AuthorizationToken.NotSet,
                SettingsScopes.User(user.UserId))))
        {
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // An annual-leave type that lists the user among its Users is deleted as a whole, not
            // just edited to drop the user. ToArray fixes the matches before any deletes start.
            var leaveTypes = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var annualLeaves = leaveTypes.Where(
                type => type.Users.Any(
                    allowedUser => allowedUser.Id == user.UserId)).ToArray();
            
            foreach (var type in annualLeaves)
            {
                // CancellationToken.None means the caller's token does not stop these deletes once
                // the loop runs.
                await _annualLeaveDatabase
                    .DeleteAsync(type.Id, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            
            // With multitenancy, these deletions are not filtered by user: all leave types, tag
            // combination lists and assignments for the tenant go.
            if (_multitenancySettings.Enabled)
            {
                await _leaveTypeDatabase
                    .DeleteAllForTenantAsync(cancellationToken)
                    .ConfigureAwait(false);

                await _tagCombinationListDatabase
                    .DeleteAllForTenantAsync(cancellationToken)
                    .ConfigureAwait(false);

                using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                updater.DeleteAll();
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        foreach (var team in teams)
        {
            // Teams that don't contain the user are skipped, so only changed teams are saved.
            if (!team.Members.Any(member => member.UserId == user.UserId))
            {
                continue;
            }
            
            await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
        }

        await DeleteCustomWorkTimeAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        var settings = await _globalAppSettings.GetUpdaterAsync(
            new[] { new SettingsScope("User", user.UserId.ToString()) },
            cancellationToken: cancellationToken).ConfigureAwait(false);

        using (settings)
        {
            // Every root key under the user's settings scope is deleted, and the changes apply
            // only on CommitAsync.
            foreach (var key in settings.GetAllRootKeys())
            {
                settings.Delete(key, DeleteOptions.None);
            }

            settings.CollectUserEmailReportGarbage(user.UserId, _logger);
            await settings.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // In single-tenant mode only assignments whose Resources include the user are removed.
        if (!_multitenancySettings.Enabled)
        {
            using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            updater.DeleteRange(assignment => assignment.Resources.Contains(user.UserId));
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The user record goes last, after its references are cleared.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
