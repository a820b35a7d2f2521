namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Seeds a service's default settings for the first real user.
/// </summary>
public interface IApplyDefaultSettingsService
{
    Task ApplyDefaultSettings(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// Told of every user created after the first.
/// </summary>
public interface ISettingsUpdater
{
    Task OnUserCreatedAsync(int userId);
}
