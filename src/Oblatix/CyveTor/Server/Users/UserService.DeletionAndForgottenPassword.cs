/*
 * Deletes users and starts password resets through the user database. Private helpers remove a
 * user's custom work times from app settings and delete the timelines the user owns. Delete marks
 * the stored user deleted and saves it before the reference cleanup runs. ForgetPasswordAsync
 * checks the reset data, finds the user by type and key, and saves the reset with a hashed secret.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.Delete");
            var userToDelete = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                .ConfigureAwait(false);

            // SingleOrDefault throws if the query returns more than one user and yields null if it
            // returns none. An unknown id or an already deleted user leaves nothing changed.
            var userToDeleteSingleOrDefault = userToDelete.SingleOrDefault();
            if (userToDeleteSingleOrDefault != null && !userToDeleteSingleOrDefault.Deleted)
            {
                // The deleted state is saved first; if that save throws, reference removal does
                // not run.
                await _userDatabase.SaveAsync(userToDeleteSingleOrDefault.Delete(), cancellationToken).ConfigureAwait(false);
                await RemoveAllUserReferences(userToDeleteSingleOrDefault, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ForgetPasswordAsync");

            if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) ||
                cyveTorUser.PasswordResetDate == null)
                throw new ArgumentException("ForgetPassword arguments are missing.");

            var user = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken)
                .ConfigureAwait(false);
            var serverUser = user.SingleOrDefault();

            // A missing user, or one with any non-empty LockSecret, gets null instead of an
            // exception, so callers must check the result.
            if (serverUser == null ||
                !string.IsNullOrEmpty(serverUser.LockSecret))
            {
                return null;
            }

            // Only the hash of the reset secret is passed on. PasswordResetDate.Value cannot throw
            // here because a null date was rejected above.
            var serverUserDomainModel = serverUser.ForgetPassword(SecretHasher.Hash(cyveTorUser.PasswordResetSecret), cyveTorUser.PasswordResetDate.Value);
            return await _userDatabase.SaveAsync(serverUserDomainModel, cancellationToken).ConfigureAwait(false);
        }

        private async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            IGlobalAppSettingsUpdater globalUpdater;
            // Only OpenIdConnect combined with multitenancy uses GetUpdaterAsync; every other
            // setup edits the global scope. Neither lookup gets the caller's token, which is used
            // only for the commit.
            if (snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled())
                globalUpdater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            else
                globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            using (globalUpdater)
            {
                var workTime = globalUpdater.GetWorkTimeCustomWorkTime();

                // ToArray finishes the filtering before RemoveRange changes the collection.
                var customWorkTimeOfDeletedUser = workTime
                    .Where(customWorkTime => customWorkTime.UserId == userId).ToArray();

                // With no custom work time for the user, nothing is set or committed, but the
                // updater is still disposed.
                if (customWorkTimeOfDeletedUser.Any())
                {
                    workTime.RemoveRange(customWorkTimeOfDeletedUser);
                    globalUpdater.SetWorkTimeCustomWorkTime(workTime);

                    await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // Every timeline is loaded, and matching by owner happens in memory.
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

            // Only timelines whose OwnerId matches are deleted, one call each, with "DeleteUser"
            // passed as the reason.
            foreach (var deletedUsersTimeline in timelines.Where(t => t.OwnerId == userId))
            {
                await _timelineService.DeleteTimelineAsync(deletedUsersTimeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
