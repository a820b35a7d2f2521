/*
 * Keeps users' tag combination lists in one JSON file. A new user gets an empty list named
 * Default, whether through ApplyDefaultSettings or OnUserCreatedAsync. DeleteAllForTenantAsync
 * empties the stored list for every user at once.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int UserId, string Name, string[] TagCombinations);

/// <summary>
/// Users' tag combination lists in tagCombinationLists.json under the data folder.
/// </summary>
public class TagCombinationListDatabase(GlobalAppSettings settings) : IApplyDefaultSettingsService, ISettingsUpdater
{
    public const string DefaultListName = "Default";

    private readonly JsonFileStore<List<TagCombinationList>> _store = new(settings, "tagCombinationLists.json");

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        _store.Update(lists => lists.Clear());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gives the user an empty default list.
    /// </summary>
    public Task ApplyDefaultSettings(int userId, CancellationToken cancellationToken)
    {
        // Each call appends a new list; a list the user already has is not looked for or replaced.
        _store.Update(lists => lists.Add(new TagCombinationList(userId, DefaultListName, [])));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs with CancellationToken.None, so the addition cannot be cancelled.
    /// </summary>
    public Task OnUserCreatedAsync(int userId) => ApplyDefaultSettings(userId, CancellationToken.None);
}
