using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// A user's annual leave allowance for a year, in days.
/// </summary>
public record AnnualLeaveAllowance(int Id, int Year, int UserId, int Days)
{
    [JsonIgnore]
    public AllowedUser[] Users => [new AllowedUser(UserId)];
}

public record AllowedUser(int Id);

/// <summary>
/// Annual leave allowances in annualLeave.json under the data folder.
/// </summary>
public class AnnualLeaveDatabase(GlobalAppSettings settings) : IApplyDefaultSettingsService, ISettingsUpdater
{
    public const int DefaultDays = 20;

    private readonly JsonFileStore<List<AnnualLeaveAllowance>> _store = new(settings, "annualLeave.json");

    public Task<AnnualLeaveAllowance[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_store.Read().ToArray());

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        _store.Update(allowances => allowances.RemoveAll(allowance => allowance.Id == id));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gives the user the default allowance for the current year.
    /// </summary>
    public Task ApplyDefaultSettings(int userId, CancellationToken cancellationToken)
    {
        _store.Update(allowances => allowances.Add(
            new AnnualLeaveAllowance(allowances.Select(allowance => allowance.Id).DefaultIfEmpty().Max() + 1, DateTime.UtcNow.Year, userId, DefaultDays)));
        return Task.CompletedTask;
    }

    public Task OnUserCreatedAsync(int userId) => ApplyDefaultSettings(userId, CancellationToken.None);
}
