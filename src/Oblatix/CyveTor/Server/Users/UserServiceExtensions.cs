/*
 * Single-user wrapper over the batch GetAllowedOperationsAsync: it passes a one-element array and
 * returns that entry's operation set. Single throws unless the map has exactly one entry.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Users;

#nullable enable

namespace Oblatix.CyveTor.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
        {
            var map = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
            return map.Single().Value;
        }
    }
}
