using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Database;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public enum LeaveTypeId
{
    OtherLeave,
    AnnualLeave
}

public record LeaveTypeSettings(bool Enabled);

public record LeaveType(LeaveTypeId Id, string Name, LeaveTypeSettings DefaultSettings);

/// <summary>
/// One day or more of leave taken by a user, starting on Date.
/// </summary>
public record LeaveTaken(int UserId, LeaveTypeId LeaveTypeId, DateOnly Date, int Days);

/// <summary>
/// The leave that users took, in leave.json under the data folder.
/// </summary>
public class LeaveService(GlobalAppSettings settings)
{
    private readonly JsonFileStore<List<LeaveTaken>> _store = new(settings, "leave.json");

    public Task<LeaveTaken[]> GetLeaveAsync(LeaveTypeId leaveTypeId, int year, CancellationToken cancellationToken) =>
        Task.FromResult(_store.Read().Where(leave => leave.LeaveTypeId == leaveTypeId && leave.Date.Year == year).ToArray());

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        _store.Update(leave => leave.RemoveAll(taken => taken.UserId == userId));
        return Task.CompletedTask;
    }
}

/// <summary>
/// Leave types in leaveTypes.json under the data folder.
/// </summary>
public class LeaveTypeDatabase(GlobalAppSettings settings)
{
    private static readonly LeaveType[] DefaultLeaveTypes =
    [
        new(LeaveTypeId.OtherLeave, "Other leave", new LeaveTypeSettings(true)),
        new(LeaveTypeId.AnnualLeave, "Annual leave", new LeaveTypeSettings(true))
    ];

    private readonly JsonFileStore<List<LeaveType>> _store = new(settings, "leaveTypes.json");

    /// <summary>
    /// Adds the default leave types that are missing and answers those it added.
    /// </summary>
    public Task<IEnumerable<LeaveType>> AddTestDataAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IEnumerable<LeaveType>>(_store.Update(leaveTypes =>
        {
            var added = DefaultLeaveTypes.Where(type => leaveTypes.All(stored => stored.Id != type.Id)).ToArray();
            leaveTypes.AddRange(added);
            return added;
        }));

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        _store.Update(leaveTypes => leaveTypes.Clear());
        return Task.CompletedTask;
    }
}

public record UserLeaveTypeSettings(int UserId, LeaveTypeId LeaveTypeId, bool IsDefault, LeaveTypeSettings Settings);

/// <summary>
/// Each user's settings per leave type, in userLeaveTypeSettings.json under the data folder.
/// </summary>
public class LeaveSettingsDatabase(GlobalAppSettings settings)
{
    internal JsonFileStore<List<UserLeaveTypeSettings>> Store { get; } = new(settings, "userLeaveTypeSettings.json");
}

public class UserLeaveTypeSettingsService(LeaveSettingsDatabase leaveSettingsDatabase)
{
    public Task UpdateAsync(LeaveTypeSettings settings, LeaveTypeId leaveTypeId, bool isDefault, int userId, CancellationToken cancellationToken)
    {
        leaveSettingsDatabase.Store.Update(all =>
        {
            all.RemoveAll(stored => stored.UserId == userId && stored.LeaveTypeId == leaveTypeId);
            all.Add(new UserLeaveTypeSettings(userId, leaveTypeId, isDefault, settings));
        });
        return Task.CompletedTask;
    }
}
