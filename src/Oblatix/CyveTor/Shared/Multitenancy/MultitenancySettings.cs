using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }

    Task SaveAsync();
}

/// <summary>
/// Reads the same setting as the snapshot's MultitenancyEnabled; SaveAsync stores it in the global
/// settings.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshot().MultitenancyEnabled();

    public async Task SaveAsync()
    {
        bool enabled = Enabled;
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.SetMultitenancyEnabled(enabled);
        await updater.CommitAsync(CancellationToken.None);
    }
}
