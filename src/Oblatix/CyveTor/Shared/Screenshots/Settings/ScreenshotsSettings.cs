namespace Oblatix.CyveTor.Shared.Screenshots.Settings;

/// <summary>
/// A null Dir means the default folder under the data folder.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, int? SizeLimitMb, int? KeepDays, bool KeepDaysEnabled);
