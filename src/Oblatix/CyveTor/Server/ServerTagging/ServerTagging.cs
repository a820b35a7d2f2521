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
    /// Adds the source's tags to the target's; TagMode.All takes every tag of the source.
    /// </summary>
    public Task ImportFromTimelineAsync(TimelineRecord target, TimelineRecord source, TagMode tagMode, CancellationToken cancellationToken) =>
        timelineService.SaveTimelineAsync(target with { Tags = target.Tags.Union(source.Tags).ToArray() }, cancellationToken);
}
