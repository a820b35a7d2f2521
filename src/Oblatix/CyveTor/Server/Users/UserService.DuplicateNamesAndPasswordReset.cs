/*
 * Two user-maintenance operations on the user database. One loads all users, groups them by
 * username ignoring case, keeps one user per group and saves the others under a changed username.
 * The other checks a supplied password-reset secret against the stored one and, on a match, saves
 * the user with a hashed new password, session token and remember-me cookie.
 */
namespace Oblatix.CyveTor.Server.Users;

using System;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Shared.Globalization;
using Shared.Logging;
using Shared.Profiling;
using Shared.Security.Token;
using Shared.Server.Users;
using Shared.Users;
using Shared.TimeTracking;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken = default)
    {
        using var p = Profiler.Task(nameof(UserService) + "." + nameof(RenameDuplicateUsernames));

        var users = await _userDatabase
            .GetAllUsersAsync(cancellationToken)
            .ConfigureAwait(false);

        // Empty usernames are left out, and only groups with two or more users remain, so "Bob"
        // and "bob" count as duplicates.
        var duplicateUsers = users
            .Where(p => !string.IsNullOrEmpty(p.Username))
            .GroupBy(p=>p.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(p=>p.Key, p=>p.ToArray())
            .Where(p => p.Value.Length > 1);

        foreach (var (username, usersWithSameUsername) in duplicateUsers)
        {
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.Find(username)
                : null;
            // With Windows authentication, the user whose WindowsUsername matches the found
            // account keeps the name; otherwise, or if none matches, the first user in the group
            // does. SingleOrDefault throws if several users match.
            ServerUser activeUser =
                windowsUser is not null ?
                    usersWithSameUsername.SingleOrDefault(p => p.WindowsUsername == windowsUser.Username
                    ) ?? usersWithSameUsername[0]
                    : usersWithSameUsername[0];

            var index = 0;

            foreach (var user in usersWithSameUsername.Where(p => p != activeUser))
            {
                // Each user keeps their own casing: two extra "Bob" users become "Bob_old" and
                // "Bob_old1".
                var newName = user.Username + "_old" + (index == 0 ? "" : index.ToString());
                await _userDatabase.SaveAsync(user.Update(username: newName, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);

                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newName}.");
                index = index + 1;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken = default)
    {
        using var p = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordAsync));

        // All four values are required, and a null or empty one throws before the database is
        // read.
        if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || 
            string.IsNullOrEmpty(cyveTorUser.Password) ||
            string.IsNullOrEmpty(cyveTorUser.Token) ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();

        // The stored secret is hashed and compared to the supplied value; no user, no stored
        // secret or a mismatch returns null without saving.
        if (user is null || user.PasswordResetSecret is null || SecretHasher.HashSecret(user.PasswordResetSecret) != cyveTorUser.PasswordResetSecret)
        {
            return null;
        }

        var password = _passwordHasher.HashPassword(cyveTorUser.Password);
        var sessionToken = SecretHasher.HashToken(cyveTorUser.Token);
        var rememberMeCookie = SecretHasher.HashToken(cyveTorUser.CookieSecret);

        var userWithNewPassword = user.ResetPassword(password, sessionToken, rememberMeCookie);

        return await _userDatabase.SaveAsync(userWithNewPassword, cancellationToken).ConfigureAwait(false);
    }
}
