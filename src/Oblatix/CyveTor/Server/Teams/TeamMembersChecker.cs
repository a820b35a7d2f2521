using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Teams;

/// <summary>
/// The members of the teams that the current user manages, the current user left out.
/// </summary>
public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    public async Task<IEnumerable<TeamMember>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        int currentUserId = userAccessor.User.UserId;
        Team[] teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        return teams
            .Where(team => team.Members.Any(member => member.UserId == currentUserId && member.IsManager))
            .SelectMany(team => team.Members)
            .Where(member => member.UserId != currentUserId)
            .ToArray();
    }
}
