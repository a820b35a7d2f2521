/*
 * Sends named UI requests as JSON POSTs to ui-request/{name} and compares the exact JSON text of
 * the answers. The leave data gives users 2 and 3 yearly allowances and leave entries of two leave
 * types over three years. The tests check which users have an allowance, what remains of the
 * previous year's allowance, how the annual-leave setting is stored and the 401, 403 and 404
 * answers. AnnualLeaveReader is also called directly through a scope, and the NDJSON writer is
 * checked on its own.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Server.Ui;

namespace CyveTor.Server.Tests;

public class UiRequestTests
{
    /// <summary>
    /// User 2 has allowances of 25 and 26 days in two consecutive years. User 3 has 30 and 20 days
    /// in the two years before that later year. Only AnnualLeave entries are meant to count against
    /// an allowance; the OtherLeave entry is there to prove that.
    /// </summary>
    private static TestServer ServerWithLeave()
    {
        var server = new TestServer();
        server.WriteData("annualLeave.json", """
            [
              { "id": 1, "year": 2025, "userId": 2, "days": 25 },
              { "id": 2, "year": 2025, "userId": 3, "days": 20 },
              { "id": 3, "year": 2026, "userId": 2, "days": 26 },
              { "id": 4, "year": 2024, "userId": 3, "days": 30 }
            ]
            """);
        server.WriteData("leave.json", """
            [
              { "userId": 2, "leaveTypeId": "AnnualLeave", "date": "2025-03-03", "days": 5 },
              { "userId": 2, "leaveTypeId": "OtherLeave", "date": "2025-04-01", "days": 2 },
              { "userId": 3, "leaveTypeId": "AnnualLeave", "date": "2025-07-07", "days": 10 },
              { "userId": 2, "leaveTypeId": "AnnualLeave", "date": "2026-01-05", "days": 1 },
              { "userId": 3, "leaveTypeId": "AnnualLeave", "date": "2024-07-07", "days": 4 }
            ]
            """);
        return server;
    }

    /// <summary>
    /// Posts the JSON as application/json to the ui-request route named after the request type.
    /// </summary>
    private static Task<HttpResponseMessage> Send(HttpClient client, string requestName, string json) =>
        client.PostAsync($"ui-request/{requestName}", new StringContent(json, Encoding.UTF8, "application/json"));

    /// <summary>
    /// A user is listed for a year only if an allowance row exists for that year. Both users have
    /// one for the queried year, and user 2's row for the next year is ignored. A year with no rows
    /// gives an empty array rather than an error.
    /// </summary>
    [Fact]
    public async Task UsersWithDefinedAnnualLeaveAreThoseWithAnAllowanceThatYear()
    {
        using var server = ServerWithLeave();
        var client = server.Client();

        Assert.Equal("""{"userIds":[2,3]}""", await (await Send(client, "GetUsersWithDefinedAnnualLeaveRequest", """{"year":2025}""")).Content.ReadAsStringAsync());
        Assert.Equal("""{"userIds":[]}""", await (await Send(client, "GetUsersWithDefinedAnnualLeaveRequest", """{"year":2023}""")).Content.ReadAsStringAsync());
    }

    /// <summary>
    /// For currentYear, the year before is used. User 2: 25 days allowed minus 5 days of
    /// AnnualLeave gives 20; the 2 OtherLeave days and the 1 day taken in currentYear do not count.
    /// User 3: 20 minus 10 gives 10.
    /// </summary>
    [Fact]
    public async Task RemainingAnnualLeaveIsThePreviousYearsAllowanceLessItsAnnualLeave()
    {
        using var server = ServerWithLeave();

        var response = await Send(server.Client(), "GetRemainingAnnualLeaveForPreviousYearRequest", """{"currentYear":2026,"userIds":[2,3]}""");

        Assert.Equal("""{"remainingAnnualLeaves":[{"year":2025,"userId":2,"remainingDays":20},{"year":2025,"userId":3,"remainingDays":10}]}""", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// true is written to the global settings file as true. false is written as an explicit JSON
    /// null under the same key, not as false and not by removing the key.
    /// </summary>
    [Fact]
    public async Task SavingTheAnnualLeaveSettingStoresTrueOrNull()
    {
        using var server = new TestServer();
        var client = server.Client();

        Assert.Equal("{}", await (await Send(client, "SaveAnnualLeaveEnabledSettingRequest", """{"enabled":true}""")).Content.ReadAsStringAsync());
        Assert.True(JsonNode.Parse(server.ReadData("settings/Global-global.json"))!["annualLeaveAllowanceEnabled"]!.GetValue<bool>());

        await Send(client, "SaveAnnualLeaveEnabledSettingRequest", """{"enabled":false}""");
        var stored = JsonNode.Parse(server.ReadData("settings/Global-global.json"))!.AsObject();
        Assert.True(stored.ContainsKey("annualLeaveAllowanceEnabled"));
        Assert.Null(stored["annualLeaveAllowanceEnabled"]);
    }

    /// <summary>
    /// AddUser stored the key as "bob", so signing in as "bob" matches the user added as "Bob". The
    /// last assert shows the refused save wrote no global settings file at all.
    /// </summary>
    [Fact]
    public async Task TheUiRequestPathChecksUserAccessAndName()
    {
        using var server = ServerWithLeave();
        server.AddUser("Bob", "bob-secret");

        // With no Authorization header the request is rejected as 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(server.Client(null), "GetUsersWithDefinedAnnualLeaveRequest", """{"year":2025}""")).StatusCode);
        // A signed-in user who is not the admin gets 403 when saving the global setting.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(server.Client("bob", "bob-secret"), "SaveAnnualLeaveEnabledSettingRequest", """{"enabled":true}""")).StatusCode);
        // An unknown request name answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(server.Client(), "NoSuchRequest", "{}")).StatusCode);
        Assert.False(File.Exists(Path.Combine(server.DataDir, "settings", "Global-global.json")));
    }

    /// <summary>
    /// Over a two-year range each year's allowance less its AnnualLeave is summed. User 2: nothing
    /// in the first year, 25 − 5 = 20 in the second, total 20. User 3: 30 − 4 = 26 plus 20 − 10 =
    /// 10, total 36. User 9 has no data and still gets a row, with 0.
    /// </summary>
    [Fact]
    public async Task RemainingDaysSumTheYearsOfTheRangeAndCountOnlyAnnualLeave()
    {
        using var server = ServerWithLeave();
        using var scope = server.Scope();

        var remaining = await scope.Resolve<AnnualLeaveReader>().GetAnnualLeaveRemainingAsync(2024, 2025, [2, 3, 9], default).ToArrayAsync();

        Assert.Equal([new(2, 20), new(3, 36), new(9, 0)], remaining);
    }

    [Fact]
    public async Task NdJsonStreamHasOneLinePerItem()
    {
        using var stream = new MemoryStream();

        await new[] { new { UserId = 1 }, new { UserId = 2 } }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);

        Assert.Equal("{\"userId\":1}\n{\"userId\":2}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }
}
