/*
 * Resolves Windows accounts to WindowsUser objects and looks up display names. Find qualifies a
 * bare username with the machine's NetBIOS domain and translates it to a SID. Both Find and
 * FindBySecurityId then go through FindByIdentityReference, which maps the SID back to an account
 * name. It also attaches GetDisplayNameAsync as the display-name callback, which searches the
 * local machine and then the domain on a worker thread.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Windows;

#pragma warning disable CA1416

namespace Oblatix.CyveTor.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser? Find(string username)
        {
            // Names containing a backslash or an @ are used as given; a bare name such as bob gets
            // the NetBIOS domain and a backslash prefixed.
            var fullUsername = username.Contains('\\') || username.Contains('@') ? username : $@"{SharedWindowsHelper.GetMachineNetBiosDomain()}\{username}";
            var ntAccount = new NTAccount(fullUsername);
            try
            {
                var sid = ntAccount.Translate(typeof(SecurityIdentifier));
                return FindByIdentityReference(sid);
            }
            catch (SystemException)
            {
                // System errors during translation, such as an unmapped name, are reported as not
                // found.
                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser? FindBySecurityId(string securityIdentifier)
        {
            // Unlike Find, a badly formed SID string is not caught here; only an unmapped SID
            // gives null.
            return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
        }

        [SupportedOSPlatform("windows")]
        public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    var contextTypes = new[] { ContextType.Machine, ContextType.Domain };
                    foreach (var contextType in contextTypes)
                    {
                        // Cancellation is checked around each blocking lookup, since the directory
                        // call takes no token. The resulting exception is caught below, logged,
                        // and turns into null.
                        cancellationToken.ThrowIfCancellationRequested();
                        var displayName = GetDisplayName(securityIdentifier, contextType);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (displayName != null)
                        {
                            return displayName;
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
                return null;
            }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private string? GetDisplayName(string identity, ContextType contextType)
        {
            try
            {
                using var pc = new PrincipalContext(contextType);
                using var up = UserPrincipal.FindByIdentity(pc, identity);
                if (up != null)
                {
                    return up.DisplayName;
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
            // A failure in one context is logged and gives null, so the loop moves on to the next
            // context.
            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
        {
            try
            {
                var ntAccount = (NTAccount)identityReference.Translate(typeof(NTAccount));
                // The key is the SID string and Username is the translated account name.
                return new WindowsUser(identityReference.ToString(), username: ntAccount.Value, GetDisplayNameAsync);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
