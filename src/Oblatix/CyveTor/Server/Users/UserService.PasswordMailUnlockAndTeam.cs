/*
 * Updates stored users for four account operations: a hard password reset, recording a mail error,
 * unlocking a locked account and setting the primary team. Each method loads the user through
 * _userDatabase, by type and key or by id. It then applies a change method on the ServerUser and
 * saves the value that change returns. Reset and unlock hash the new password with
 * _passwordHasher, and the token and cookie secret with SecretHasher, before passing them on, so
 * only hashes reach the user object.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ResetPasswordHardAsync(
        CyveTorUser cyveTorUser,
        CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.ResetPasswordHardAsync");
        // All three secrets must be non-empty; otherwise the method throws before anything is read
        // or written.
        if (
            string.IsNullOrEmpty(cyveTorUser.Password) ||
            string.IsNullOrEmpty(cyveTorUser.Token) ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret)
        )
            throw new ArgumentException("ResetPasswordHard arguments are missing.");

        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if the type and key match more than one user; no match yields
        // null rather than an exception.
        ServerUser? user = users.SingleOrDefault();
        if (user == null) return null;

        string passwordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        string tokenHash = SecretHasher.Hash(cyveTorUser.Token);
        string cookieSecretHash = SecretHasher.Hash(cyveTorUser.CookieSecret);

        user = user.ResetPasswordHard(passwordHash, tokenHash, cookieSecretHash);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(
        int userId,
        string? mailError,
        CancellationToken cancellationToken
    )
    {
        using var profiler = Profiler.Task("UserService.SetMailErrorAsync");
        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        // A missing id raises an ArgumentException here, unlike the reset, unlock and team
        // methods, which return null for an unknown user.
        ServerUser user = users.SingleOrDefault() ?? throw new ArgumentException($"User with id {userId} could not be found.");
        // Mail errors are recorded only for CyveTor accounts that still hold a lock secret; any
        // other account fails here.
        if (user.UserType != "CyveTor")
        {
            throw new InvalidOperationException("Invalid user type");
        }

        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }

        // The user returned by SetMailError, not the one loaded above, is what gets saved.
        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.UnlockUserAsync");
        // Throws InvalidCastException for any IUserSource that is not a CyveTorUser.
        CyveTorUser cyveTorUser = (CyveTorUser)user;

        if (
            string.IsNullOrEmpty(cyveTorUser.LockSecret) ||
            string.IsNullOrEmpty(cyveTorUser.Password) ||
            string.IsNullOrEmpty(cyveTorUser.Token) ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret)
        )
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        // The lookup passes CancellationToken.None, so only the save below honors the caller's
        // token.
        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), CancellationToken.None).ConfigureAwait(false);
        ServerUser? dbUser = users.SingleOrDefault();
        // The caller's lock secret must equal the comparison hash of the stored secret. An unknown
        // user, a user with no stored secret and a wrong secret all return the same null.
        if (dbUser == null || dbUser.LockSecret == null || SecretHasher.HashForComparison(dbUser.LockSecret) != cyveTorUser.LockSecret)
        {
            return null;
        }

        string passwordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        string tokenHash = SecretHasher.Hash(cyveTorUser.Token);
        string cookieSecretHash = SecretHasher.Hash(cyveTorUser.CookieSecret);
        // Unlock receives only hashes; its result, not dbUser, is what gets saved and returned.
        var updatedUser = dbUser.Unlock(passwordHash, tokenHash, cookieSecretHash);
        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.SetPrimaryTeamAsync");
        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery
                .All.WithUserId(userId),
            cancellationToken
        ).ConfigureAwait(false);
        ServerUser? user = users.SingleOrDefault();
        if (user == null)
        {
            return null;
        }
        // A null primaryTeamId is passed through unchanged to SetPrimaryTeamId.
        user = user.SetPrimaryTeamId(primaryTeamId);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
}
