/*
 * Adds user-service operations to fetch or create many users, check a licensed seat limit, lock a
 * user with a hashed secret and remove references held by deleted users. Each operation reads from
 * the user database. Locking saves the changed record.
 */
using System.Collections.Immutable;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.GetOrCreateUsersAsync", null);

            var serverUsers = new List<ServerUser>();

            foreach (var userSource in userSources)
            {
                // Sources are awaited one at a time in input order, so the array keeps that order.
                // An exception ends the loop and nothing is returned.
                var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                serverUsers.Add(result.ServerUser);
            }

            return serverUsers.ToArray();
        }

        public async Task<bool> CheckUserLimitAsync(CancellationToken cancellationToken)
        {
            var license = _licenseReader.Resolve();
            var allServerUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
            // Non-archived users are counted against the seat count. Without a license the limit
            // is one, so zero users gives true and one user gives false.
            return allServerUsers.Length < (license?.AggregateLicense.SeatCount ?? 1);
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.LockUserAsync", null);

            // The cast throws for any source that is not a CyveTorUser; callers must pass that
            // type.
            var cyveTorUser = (CyveTorUser)user;

            // Locking is refused without a secret.
            if (string.IsNullOrEmpty(cyveTorUser.LockSecret))
            {
                throw new ArgumentException("LockUser arguments are missing.");
            }

            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one record matches the type and key. No match
            // returns null below.
            var serverUser = serverUsers.SingleOrDefault();

            if (serverUser == null)
            {
                return null;
            }

            // Only the hash of the secret reaches the record, and the saved result is returned.
            var lockedServerUser = serverUser.Lock(SecretHasher.Hash(cyveTorUser.LockSecret));
            var updateResult = await _userDatabase.SaveAsync(lockedServerUser, cancellationToken).ConfigureAwait(false);

            return updateResult;
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.RemoveAllDeletedUserReferences", null);

            // Marked-as-deleted users must be included, or the Deleted filter below would find
            // none.
            var allServerUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);

            foreach (var serverUser in allServerUsers.Where(a => a.Deleted))
            {
                await RemoveAllUserReferences(serverUser, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
