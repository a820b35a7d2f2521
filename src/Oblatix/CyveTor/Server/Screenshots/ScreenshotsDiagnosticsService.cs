using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Screenshots lie in one folder per user under the screenshots folder: the stored one, or
/// Screenshots under the data folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var snapshot = globalAppSettings.GetSnapshot();
        string folder = Path.Combine(snapshot.GetScreenshotsSettings().Dir ?? Path.Combine(snapshot.DataDir(), "Screenshots"), userId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        return Task.CompletedTask;
    }
}
