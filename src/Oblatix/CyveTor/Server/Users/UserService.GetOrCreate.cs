/*
 * Looks up a server user by its source's user type and key, creates one on first sight, and works
 * out which operations each user in a batch may perform. Lookup-or-create runs under a lock taken
 * on the formatted type and key, so calls for the same source do their read and save one after
 * another. A new user is saved archived when the user-limit check fails. An existing user's
 * username is rewritten when it differs from the source's.
 */
using Oblatix.CyveTor.Server.GlobalSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        // The authentication type and a single user-limit check are read once here and shared by
        // the builder for every user in the batch.
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                await CheckUserLimitAsync(cancellationToken).ConfigureAwait(false)));

        // ToDictionary throws on a repeated UserId, so each user must appear only once in the
        // input.
        var userOperations = users.ToDictionary(
            a => a.UserId,
            a => usersOperationBuilder.GetOperations(a));

        return userOperations;
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profilerTask = Profiler.Task("UserService.GetAsync");

        var userDatabaseQuery = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var users = await _userDatabase.GetAsync(userDatabaseQuery, cancellationToken).ConfigureAwait(false);
        // Returns null when nothing matches and throws if more than one stored user has this type
        // and key.
        var user = users.SingleOrDefault();

        return user;
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profilerTask = Profiler.Task("UserService.GetOrCreateUserAsync");

        // The lock is held until the method returns and covers both the read and the save. Without
        // it, two callers could both find no user and each create one.
        using var _ = await _getOrCreateUserLock.LockAsync(
            UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

        var userDatabaseQuery = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var users = await _userDatabase.GetAsync(userDatabaseQuery, cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        // Captured before creation, so the result reports whether this call added the user.
        var isUserCreated = user == null;
        if (user == null)
        {
            // A CyveTor-type source is never created here; a missing user of that exact runtime
            // type fails instead of being added.
            if (userSource.GetType() == typeof(CyveTorUser))
            {
                throw new UserNotFoundException();
            }

            using (Profiler.Task("CreateUser"))
            {
                // Details are fetched with a ten-second timeout. A missing name is stored as an
                // empty string.
                var userDetails = await userSource
                    .GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken)
                    .ConfigureAwait(false);

                user = ServerUser.CreateNew(
                    authenticationSource: userSource.UserType,
                    userKey: userSource.UserKey,
                    username: userSource.Username ?? "",
                    name: userDetails.Name ?? "",
                    email: null,
                    phone: null,
                    country: null,
                    passwordHash: null,
                    failedPasswordAttemptCount: 0,
                    refreshToken: null);

                // The check runs after the new user is built but before it is saved. When it
                // fails, the user is still stored, but archived.
                var isLicenseLimitAlreadyReached = !await CheckUserLimitAsync(cancellationToken);
                if (isLicenseLimitAlreadyReached)
                {
                    user = user.Archive();
                }

                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
        else if (user.Username != userSource.Username)
        {
            // Only the username is replaced; the name and key are kept from the stored record.
            user = await _userDatabase.SaveAsync(
                user.Update(userSource.Username ?? "", user.Name, user.UserKey),
                cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(user, isUserCreated);
    }
}
