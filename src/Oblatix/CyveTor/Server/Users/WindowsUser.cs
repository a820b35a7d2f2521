/*
 * Represents a Windows account keyed by its security id string, with the account name as Username.
 * An optional callback resolves a display name from the security id. Create builds one from a
 * WindowsIdentity and rejects null or identities with no user SID. GetUserDetailsAsync runs the
 * callback under the caller's token combined with a timeout.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IUserSource
    {
        public string UserType => "Windows";

        public string UserKey { get; }

        public string Username { get; }

        private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;

        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
        }

        public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
        {
            if (windowsIdentity == null)
            {
                throw new ArgumentNullException(nameof(windowsIdentity));
            }
            if (windowsIdentity.User == null)
            {
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
            }
            return new WindowsUser(windowsIdentity.User.ToString(), username: windowsIdentity.Name, getDisplayNameBySidAsync);
        }

        public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The linked source cancels on whichever comes first, caller cancellation or the
            // timeout. With no callback, the result is still a UserDetails, with a null Name.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            var displayName = _getDisplayNameBySidAsync == null ? null : await _getDisplayNameBySidAsync(UserKey, timeoutSource.Token);
            return new UserDetails
            {
                Name = displayName,
            };
        }
    }
}
