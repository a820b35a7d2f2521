using System.Runtime.Versioning;
using Autofac;
using Oblatix.CyveTor.Server.DataAccess;
using Oblatix.CyveTor.Server.Plugins.Reports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StamperReport;
using Oblatix.CyveTor.Server.Users.Repositories;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        var user = await userRepository.GetUserForForgetPasswordAsync(cyveTorUser, cancellationToken);
        // The user is returned whatever happens, but a reset record and mail are created only for
        // an active internal user with an address. A null user skips everything.
        if (user is { IsInternal: true } && user.Active && user.Email.HasValue())
        {
            var connectionId = await connectionRepository.GetEmailConnectionIdAsync(cancellationToken);
            // Without a configured mail connection no reset record is stored, so no link exists
            // that the user never receives.
            if (connectionId != null)
            {
                // The reset stays valid for the configured number of hours from the current UTC
                // time; RemoveAllExpiredPasswordResetsAsync clears it afterwards.
                await usersPasswordResetsRepository.AddUserPasswordResetAsync(user.Id,
                    timeSource.UtcNow.AddHours(dataSource.RuleProvider.PasswordResetValidityHours), cancellationToken);
                var resetUrl =
                    $"{htmlRequestAccessor.AbsoluteUrl}User/ConfirmPasswordReset/{cyveTorUser.UserPasswordResetSecret}";
                var resetUrlText = strings.Password___E_Mail_PasswordResetUrl_Text(user.DisplayName, resetUrl);
                var resetUrlHtml = strings.Password___E_Mail_PasswordResetUrl_Html(user.DisplayName, resetUrl);
                await emailSender
                    .SetBodyHtml(resetUrlHtml)
                    .SetBodyText(resetUrlText)
                    .AddTo(user.Email)
                    .UseConnection(int.Parse(connectionId))
                    .SendAsync(cancellationToken);
            }
        }

        return user;
    }

    public async Task<ServerUser> ResetPasswordAsync(
        CyveTorUser cyveTorUser,
        CancellationToken cancellationToken)
    {
        var result = await userRepository.ResetPasswordAsync(cyveTorUser, cancellationToken);
        // The confirmation mail is sent only for an internal user who is neither locked nor has an
        // expired password after the reset.
        if (result.Item2 is { UserLocked: false, PasswordExpired: false } and { IsInternal: true })
        {
            if (result.Item2.Active &&
                result.Item2.Email.HasValue() &&
                await connectionRepository.GetEmailConnectionIdAsync(cancellationToken) is { } mailConId)
            {
                var securityUrl = $"{htmlRequestAccessor.AbsoluteUrl}User/Security";
                var bodyText = strings.Password___E_Mail_PasswordReset_Text(result.Item2.DisplayName, securityUrl);
                var bodyHtml = strings.Password___E_Mail_PasswordReset_Html(result.Item2.DisplayName, securityUrl);
                await emailSender
                    .SetBodyHtml(bodyHtml)
                    .SetBodyText(bodyText)
                    .AddTo(result.Item2.Email)
                    .UseConnection(int.Parse(mailConId))
                    .SendAsync(cancellationToken);
            }
        }

        return result.Item2;
    }

    public async Task<ServerUser> ResetPasswordHardAsync(
        CyveTorUser cyveTorUser,
        CancellationToken cancellationToken)
    {
        var (resetPasswordResult, serverUser) =
            await userRepository.ResetPasswordHardAsync(cyveTorUser, cancellationToken);
        // A forced reset mails the user whenever the reset succeeded and an address and connection
        // exist; unlike the other paths, this one does not check that the user is active or
        // internal.
        if (resetPasswordResult && serverUser.Email.HasValue() &&
            await connectionRepository.GetEmailConnectionIdAsync(cancellationToken) is { } mailConId)
        {
            var securityUrl = $"{htmlRequestAccessor.AbsoluteUrl}User/Security";
            var bodyText = strings.Password___E_Mail_PasswordForceReset_Text(serverUser.DisplayName, securityUrl);
            var bodyHtml = strings.Password___E_Mail_PasswordForceReset_Html(serverUser.DisplayName, securityUrl);
            await emailSender
                .SetBodyHtml(bodyHtml)
                .SetBodyText(bodyText)
                .AddTo(serverUser.Email)
                .UseConnection(int.Parse(mailConId))
                .SendAsync(cancellationToken);
        }

        return serverUser;
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        // Pending reset links are deleted before the address changes, so a link mailed to the old
        // address can no longer be used.
        await usersPasswordResetsRepository.DeleteUserPasswordResetsAsync(userId, cancellationToken);
        var user = await usersRepository.ChangeUserEmailAsync(userId, email, timeSource.UtcNow, cancellationToken);
        // The directory refresh runs only for active users of type "Manic" and only when the
        // directory is reachable; otherwise the e-mail change stands alone.
        if (user.Active is true && user.UserType == "Manic" &&
            await this.IsActiveDirectoryAvailableAsync(cancellationToken))
        {
            await this.UpdateNameFromActiveDirectoryAsync(user, cancellationToken);
        }
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        await usersPasswordResetsRepository.DeleteExpiredUserPasswordResetsAsync(cancellationToken);
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        await usersRepository.SetMailErrorAsync(userId, mailError, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var fetchResult = await this.FetchUserDataFromActiveDirectoryAsync(user, cancellationToken);

        // References are removed only when the directory reports the user inactive; a null fetch
        // result or an active user leaves everything untouched.
        if (fetchResult is { IsInActive: true })
        {
            await usersRepository.UpdateUserDetailsAsync(user, cancellationToken);
            await this.RemoveAllUserReferencesAsync(user, cancellationToken);
        }
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await this.DeleteUserTimelinesAsync(user.Id, cancellationToken);
        await this.DeleteCustomWorkTimeSettingsAsync(user.Id, cancellationToken);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await userRepository.DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken);
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var userTimelines = await userTimelineRepository.GetUserTimelinesForUserAsync(userId, cancellationToken);
        // ToDictionary throws if the user has two entries for the same timeline id.
        var userTimelinesLookup = userTimelines.ToDictionary(x => x.TimelineId);
        var timelines = await timelineRepository.GetTimelinesAsync(cancellationToken);
        // Only timelines that exist in the timeline list are removed; user entries for unknown
        // timeline ids are skipped.
        foreach (var timeline in timelines)
        {
            if (userTimelinesLookup.TryGetValue(timeline.TimelineId, out var userTimeline))
            {
                await this.RemoveUserTimelineAsync(userTimeline, userId, timeline.Name, cancellationToken);
            }
        }
    }

    public IUserSource CreateUserSource(
        string username,
        string displayName = default,
        string password = default,
        string token = default,
        string cookieSecret = default,
        string lockSecret = default,
        string passwordResetSecret = default)
    {
        return new CyveTorUser(
            username,
            displayName,
            password,
            token,
            cookieSecret,
            lockSecret,
            passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var leaves = await leaveRequestService.GetLeaveDaysForUsersAsync(
            serverUser.Id,
            timeSource.UtcNow,
            null,
            cancellationToken);
        // Leave is looked up from now onward with no end bound, so only current and future leave
        // is cancelled before the account is deactivated.
        if (leaves.Data.Count > 0)
        {
            // Only the first approved leave found is deleted through the leave service; the
            // remaining requests go through the bulk delete below.
            if (leaves.Data.FirstOrDefault(x => x.LeaveState == LeaveRequestState.Approved) is { } leave)
            {
                await leaveRequestService.DeleteAsync(leave.Id, cancellationToken);
            }
            await this.DeleteUserLeaveRequestsAsync(serverUser.Id, cancellationToken);
        }
        return await userRepository.DeactivateAsync(serverUser.Id, cancellationToken);
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var licenseUsersLimit = await serverLicenseRepository.GetLicenseUsersLimitAsync(cancellationToken);
        var activeUsersCount = await userRepository.GetActiveUsersCountAsync(cancellationToken);
        // Strictly below the limit: with a limit of 10 and 10 active users this is false, so no
        // further user can be activated.
        return activeUsersCount < licenseUsersLimit;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        // Admin status is resolved once here, because it does not depend on the listed users; each
        // per-user check below resolves it again on its own.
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
            // CanReadServerUser depends only on the current user, so every listed user gets it or
            // none do.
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

            // A duplicate user id in the input overwrites the earlier entry; an empty input yields
            // an empty dictionary.
            result[user.Id] = userOperations;
        }

        return result;
    }

    public async Task<bool> CheckAllowedOperationsAsync(
        ServerUser user,
        int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        // Admin status is the current user's right to read itself as a server user, checked
        // through the id-based overload.
        var currentUserIsAdmin = await this.CheckAllowedOperationsAsync(
            currentUserId,
            currentUserId,
            ServerUserOperation.CanReadServerUser,
            cancellationToken);
        // Returns false only when the operation's guard matches; any other operation, or a guarded
        // one whose guard does not match, falls through to true. A new operation value is
        // therefore allowed by default unless it gets its own false case.
        switch (serverUserOperation)
        {
            // Password setting is denied to non-admins, and to admins only for a user that is both
            // inactive and demo; an inactive non-demo user still qualifies.
            case ServerUserOperation.CanSetUserPassword when
                !currentUserIsAdmin || user is { Active: false, IsDemo: true }:
            case ServerUserOperation.CanSendPasswordResetLink
                when !currentUserIsAdmin || user is not { IsInternal: true, Active: true }:
            case ServerUserOperation.IsDemo when user is not { IsDemo: true, Deleted: false, Active: true }:
            // Renaming needs an internal user that is not synced from the directory; an internal
            // user with IsAdSynced true is refused.
            case ServerUserOperation.CanBeRenamed when user is not { IsInternal: true, IsAdSynced: false }:
                return false;
            default:
                return true;
        }
    }
}
