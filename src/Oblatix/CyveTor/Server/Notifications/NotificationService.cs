/*
 * Keeps users' notifications in notifications.json and removes all of one user's notifications in
 * a single update of the store.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Database;

namespace Oblatix.CyveTor.Server.Notifications;

public record Notification(int Id, int UserId, string Text);

/// <summary>
/// Notifications in notifications.json under the data folder.
/// </summary>
public class NotificationService(GlobalAppSettings settings)
{
    private readonly JsonFileStore<List<Notification>> _store = new(settings, "notifications.json");

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        // A user with no notifications leaves the list unchanged.
        _store.Update(notifications => notifications.RemoveAll(notification => notification.UserId == userId));
        return Task.CompletedTask;
    }
}
