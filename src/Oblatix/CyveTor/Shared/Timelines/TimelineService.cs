using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Database;

namespace Oblatix.CyveTor.Shared.Timelines;

public record TimelineRecord(string TimelineKey, int OwnerId, string SchemaName, string? DisplayName, string[] Tags);

public interface ITimelineService
{
    Task<TimelineRecord?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<IEnumerable<TimelineRecord>> GetTimelinesAsync(CancellationToken cancellationToken);

    Task SaveTimelineAsync(TimelineRecord timeline, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

/// <summary>
/// Timelines in timelines.json under the data folder.
/// </summary>
public class TimelineService(GlobalAppSettings settings) : ITimelineService
{
    private readonly JsonFileStore<List<TimelineRecord>> _store = new(settings, "timelines.json");

    public Task<TimelineRecord?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        Task.FromResult(_store.Read().FirstOrDefault(timeline => timeline.TimelineKey == timelineKey));

    public Task<IEnumerable<TimelineRecord>> GetTimelinesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IEnumerable<TimelineRecord>>(_store.Read());

    public Task SaveTimelineAsync(TimelineRecord timeline, CancellationToken cancellationToken)
    {
        _store.Update(timelines =>
        {
            // Replaces any timeline with the same key; the saved one moves to the end.
            timelines.RemoveAll(stored => stored.TimelineKey == timeline.TimelineKey);
            timelines.Add(timeline);
        });
        return Task.CompletedTask;
    }

    public Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        // A key that is not stored changes nothing.
        _store.Update(timelines => timelines.RemoveAll(timeline => timeline.TimelineKey == timelineKey));
        return Task.CompletedTask;
    }
}
