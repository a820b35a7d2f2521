/*
 * Checks the merge of a user's timeline into the ServerTag timeline through
 * MyTimelinesControllerService, resolved inside the admin's scope or another user's scope. Each
 * test seeds timelines.json with three Work timelines and one ServerTag timeline, then inspects
 * the file after the merge. The tests cover the case where two merges have to wait for a timeline
 * lock and the cases the service refuses, where the file must stay unchanged.
 */
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace CyveTor.Server.Tests;

public class TimelineMergeTests
{
    /// <summary>
    /// Owner 1 is the admin that Scope() acts as by default. The timeline "lonely" belongs to user
    /// 7, and "tags" is the only ServerTag timeline.
    /// </summary>
    private static TestServer ServerWithTimelines()
    {
        var server = new TestServer();
        server.WriteData("timelines.json", """
            [
              { "timelineKey": "work", "ownerId": 1, "schemaName": "Work", "displayName": "Work", "tags": ["a", "b"] },
              { "timelineKey": "more", "ownerId": 1, "schemaName": "Work", "displayName": "More", "tags": ["d"] },
              { "timelineKey": "tags", "ownerId": 1, "schemaName": "ServerTag", "displayName": "Tags", "tags": ["b", "c"] },
              { "timelineKey": "lonely", "ownerId": 7, "schemaName": "Work", "displayName": "Lonely", "tags": ["x"] }
            ]
            """);
        return server;
    }

    private static JsonArray Timelines(TestServer server) => JsonNode.Parse(server.ReadData("timelines.json"))!.AsArray();

    /// <summary>
    /// The update lock on "tags" is held while both merges start, so neither can finish until the
    /// using block ends. Afterwards "work" and "more" must both be gone. "tags" must hold the union
    /// of its tags and theirs: {b,c} + {a,b} + {d} gives a,b,c,d, with "b" stored once.
    /// </summary>
    [Fact]
    public async Task MergingMovesTheTagsIntoTheServerTagTimelineAndDeletesTheSourceEvenWhenMergesWait()
    {
        using var server = ServerWithTimelines();
        using (var scope = server.Scope())
        {
            var service = scope.Resolve<MyTimelinesControllerService>();
            Task first, second;
            // The lock is taken with a one-second span. The merges are only started inside the
            // block and are awaited after it ends, once the lock has been released.
            using (await scope.Resolve<TimelineLockService>().LockTimelineForUpdateAsync("tags", TimeSpan.FromSeconds(1), default))
            {
                first = service.MergeTimelineIntoServerTagTimelineAsync("work", default);
                second = service.MergeTimelineIntoServerTagTimelineAsync("more", default);
            }
            await Task.WhenAll(first, second);
        }

        var timelines = Timelines(server);
        // Sorted before comparing, because the order of timelines in the file is not checked.
        Assert.Equal(["lonely", "tags"], timelines.Select(timeline => timeline!["timelineKey"]!.GetValue<string>()).Order());
        var tags = timelines.Single(timeline => timeline!["timelineKey"]!.GetValue<string>() == "tags")!["tags"]!.AsArray().Select(tag => tag!.GetValue<string>());
        Assert.Equal(["a", "b", "c", "d"], tags.Order());
    }

    /// <summary>
    /// Each refused merge must leave timelines.json byte for byte as it was before. A missing key
    /// gives NotFoundException. A timeline owned by user 7 and the ServerTag timeline itself give
    /// OperationValidationException. A user who is not the admin merging the admin's "work" gives
    /// UnauthorizedAccessException.
    /// </summary>
    [Fact]
    public async Task MergingRefusesWhatCannotBeMerged()
    {
        using var server = ServerWithTimelines();
        string before = server.ReadData("timelines.json");
        // Added before `before` is compared at the end; the user is not stored in timelines.json,
        // so adding it leaves that file unchanged.
        var bob = server.AddUser("Bob");

        using (var scope = server.Scope())
        {
            var service = scope.Resolve<MyTimelinesControllerService>();
            await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("missing", default));
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("lonely", default));
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("tags", default));
        }

        using (var scope = server.Scope(bob))
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => scope.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("work", default));

        Assert.Equal(before, server.ReadData("timelines.json"));
    }
}
