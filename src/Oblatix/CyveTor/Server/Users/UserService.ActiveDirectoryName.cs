/*
 * Refreshes a stored user's names from Windows account data, only when the global authentication
 * type is "Windows". The user's UserKey is treated as a security id, and the display name is
 * fetched with a 30-second timeout. The record is saved only when a name differs.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNameFromActiveDirectory"))
            {
                var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
                var windowsUser = authenticationType == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
                if (windowsUser != null)
                {
                    var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                    var updatedName = userDetails?.Name;
                    // && binds tighter than ||, so a username change alone triggers a save. If no
                    // display name came back, the old display name is kept.
                    if (updatedName != null && user.DisplayName != updatedName || user.Username != windowsUser.Username)
                    {
                        await _userDatabase.SaveAsync(user.Update(windowsUser.Username, updatedName ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
