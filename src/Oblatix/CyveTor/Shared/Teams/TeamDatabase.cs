using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Database;

namespace Oblatix.CyveTor.Shared.Teams;

public record TeamMember(int UserId, bool IsManager = false);

public record Team(int Id, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Returns a copy; removing a non-member gives an equal copy.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(member => member.UserId != userId).ToArray() };
}

public class TeamsDefinition(Team[] teams)
{
    public bool DoesTeamExist(int teamId) => teams.Any(team => team.Id == teamId);
}

/// <summary>
/// Teams in teams.json under the data folder.
/// </summary>
public class TeamDatabase(GlobalAppSettings settings)
{
    private readonly JsonFileStore<List<Team>> _store = new(settings, "teams.json");

    public Task<TeamsDefinition> GetTeamsDefinitionAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new TeamsDefinition(_store.Read().ToArray()));

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_store.Read().ToArray());

    public Task SaveAsync(Team team, CancellationToken cancellationToken)
    {
        _store.Update(teams =>
        {
            // Any team with the same id is replaced, so ids stay unique; the saved team moves to
            // the end of the list.
            teams.RemoveAll(stored => stored.Id == team.Id);
            teams.Add(team);
        });
        return Task.CompletedTask;
    }
}
