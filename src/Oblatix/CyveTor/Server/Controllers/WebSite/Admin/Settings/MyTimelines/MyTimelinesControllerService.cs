/*
 * Merges one timeline into its owner's server tag timeline, then deletes the source. The caller
 * needs EditTimelines. The source must exist, its owner must have a server tag timeline, and the
 * two must differ, or NotFoundException or OperationValidationException is thrown before anything
 * changes. All tags are imported under an update lock on the target. Only after that lock is
 * released is the source deleted under its own lock, so the two timelines are never locked at the
 * same time.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
	private readonly ITimelineService _timelineService;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly TagImportService _tagImportService;
	private readonly TimelineLockService _timelineLockService;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public MyTimelinesControllerService(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TagImportService tagImportService, TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_timelineService = timelineService;
		_serverTagTimelineService = serverTagTimelineService;
		_tagImportService = tagImportService;
		_timelineLockService = timelineLockService;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

		// This lookup passes CancellationToken.None rather than the caller's token, unlike the
		// later calls.
		var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
		if (sourceTimeline == null) {
			throw new NotFoundException("Timeline " + sourceTimelineKey + " not found!");
		}

		var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
		if (serverTagTimeline == null) {
			throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
		}

		// Without this check, a timeline that is already the server tag timeline would import into
		// itself and then be deleted.
		if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey) {
			throw new OperationValidationException("Cannot merge same timeline!");
		}

		// The lock is requested with a 10-second limit. Disposing the returned handle at the end
		// of the using block releases it.
		using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10d), cancellationToken).ConfigureAwait(false)) {
			await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.All, cancellationToken).ConfigureAwait(false);
		}

		// Deletion is reached only if the import finished without throwing, so a failed import
		// leaves the source in place.
		using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10d), cancellationToken).ConfigureAwait(false)) {
			await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
		}
	}
}
