/*
 * Supports three user operations that share the user database: changing the email of a
 * "CyveTor"-type user, checking whether a caller may perform an operation on a user, and archiving
 * a user by saving a deactivated copy. Each reads through a UserDatabaseQuery, gets a changed user
 * back from a method on the user, then saves that result.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.Users;

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Microsoft.Extensions.Logging;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(
        int userId,
        string email,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");
        // Only the user with this id is requested. SingleOrDefault then throws if more than one
        // row comes back.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();

        if(user is null)
            throw new NotFoundException($"User with id {userId} could not be found.");

        // Users of any other type are reported with UserNotFoundException, not with a separate
        // error.
        if(user.UserType != "CyveTor")
            throw new UserNotFoundException();

        // The new email goes in two argument positions, and the current name is kept.
        user = user.Update(email, user.Name, email);

        // Only users with a stored password take this step. The password is passed back unchanged,
        // along with two freshly generated values, each hashed with SHA-256.
        if(user.Password is not null)
        {
            user = user.ResetPasswordHard(
                user.Password,
                SecretHasher.CalculateSha256Hash(_tokenGenerator.Generate()),
                SecretHasher.CalculateSha256Hash(_tokenGenerator.Generate()));
        }

        // CancellationToken.None means that once the checks pass, the caller's token cannot cancel
        // the save.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation("User updated: {UserId},{UserKey},{Username}", user.UserId, user.UserKey, user.Username);
    }

    public async Task<bool> HasUserPermissionAsync(
        int currentUserId,
        ServerUser user,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // The licence-limit result feeds the builder, so the allowed operations reflect it.
        var belowLicenseLimit = await CheckUserLimitAsync(cancellationToken)
            .ConfigureAwait(false);

        var builder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                belowLicenseLimit));

        // The result is true only if the requested operation is among those the builder computes
        // for this user.
        return builder
            .GetOperations(user)
            .Contains(serverUserOperation);
    }

    public async Task<ServerUser?> DeleteUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // The lookup uses type and key, not the user id.
        var existingUser = await _userDatabase
            .GetAsync(
                UserDatabaseQuery.All
                    .WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                cancellationToken)
            .ConfigureAwait(false);

        var user = existingUser.SingleOrDefault();
        // A missing user gives null instead of an exception, unlike ChangeUserEmailAsync.
        if(user is null)
            return null;

        var archivedUser = user.Deactivate();
        return await _userDatabase.SaveAsync(archivedUser, cancellationToken).ConfigureAwait(false);
    }
}
