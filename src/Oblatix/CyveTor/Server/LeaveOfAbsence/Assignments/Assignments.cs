using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.Assignments;

/// <summary>
/// An assignment of work to the users listed in Resources.
/// </summary>
public record Assignment(int Id, string? Name, int[] Resources);

/// <summary>
/// Assignments in assignments.json under the data folder.
/// </summary>
public class AssignmentUpdaterFactory(GlobalAppSettings settings)
{
    private readonly JsonFileStore<List<Assignment>> _store = new(settings, "assignments.json");

    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) => Task.FromResult(new AssignmentUpdater(_store));
}

/// <summary>
/// Collects deletions and applies them on CommitAsync; disposing without a commit changes nothing.
/// </summary>
public sealed class AssignmentUpdater(JsonFileStore<List<Assignment>> store) : IDisposable
{
    private readonly List<Func<Assignment, bool>> _deletions = [];

    public void DeleteAll() => _deletions.Add(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate) => _deletions.Add(predicate);

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        store.Update(assignments => assignments.RemoveAll(assignment => _deletions.Any(delete => delete(assignment))));
        _deletions.Clear();
        return Task.CompletedTask;
    }

    public void Dispose() => _deletions.Clear();
}

/// <summary>
/// Under a productivity licence, gives a new user a server tag timeline of their own, where the
/// user's assignment rules are kept. Without the licence it sets nothing.
/// </summary>
public class AssignmentRuleService(IUserDatabase userDatabase, ITimelineService timelineService, ProductivityLicense productivityLicense, IUserContextScopeFactory userContextScopeFactory) : IApplyDefaultSettingsService
{
    public async Task ApplyDefaultSettings(int userId, CancellationToken cancellationToken)
    {
        if (!productivityLicense.IsLicensed)
            return;

        ServerUser user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).Single();
        using (userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.For(user), SettingsScopes.User(userId))))
        {
            var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            if (!timelines.Any(timeline => timeline.OwnerId == userId && timeline.SchemaName == ServerTagTimelineService.SchemaName))
            {
                await timelineService.SaveTimelineAsync(
                    new TimelineRecord(Guid.NewGuid().ToString("N"), userId, ServerTagTimelineService.SchemaName, user.DisplayName, []),
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
