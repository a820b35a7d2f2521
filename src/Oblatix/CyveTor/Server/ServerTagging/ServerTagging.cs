using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ServerTagging;

/// <summary>
/// Each user's server tag timeline is the user's timeline of the ServerTag schema.
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ServerTag";

    public async Task<TimelineRecord?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(timeline => timeline.OwnerId == ownerId && timeline.SchemaName == SchemaName);
}

public class TagImportService(ITimelineService timelineService)
{
    /// <summary>
    /// Adds the source's tags to the target as it is stored now, read by its key, so that imports
    /// made one after another under the target's lock all keep their tags. TagMode.All takes every
    /// tag of the source.
    /// </summary>
    public async Task ImportFromTimelineAsync(TimelineRecord target, TimelineRecord source, TagMode tagMode, CancellationToken cancellationToken)
    {
        var stored = await timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false) ?? target;
        await timelineService.SaveTimelineAsync(stored with { Tags = stored.Tags.Union(source.Tags).ToArray() }, cancellationToken).ConfigureAwait(false);
    }
}
