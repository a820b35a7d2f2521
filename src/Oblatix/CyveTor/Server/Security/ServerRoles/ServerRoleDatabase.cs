/*
 * Stores server roles, with their member user ids, and the date the sync began in one JSON file.
 * Reads return only the date, and removing a user walks every role.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Database;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

/// <summary>
/// Server roles and the date the directory sync began, in serverRoles.json under the data folder.
/// </summary>
public class ServerRoleDatabase(GlobalAppSettings settings)
{
    private readonly JsonFileStore<ServerRolesFile> _store = new(settings, "serverRoles.json");

    public Task<DateTime?> GetBeganSyncDateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_store.Read().BeganSyncDate);

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        // List.Remove drops only the first occurrence of the id in each role's list, and a role
        // without the id is left unchanged.
        _store.Update(file => file.Roles.ForEach(role => role.UserIds.Remove(userId)));
        return Task.CompletedTask;
    }
}

public class ServerRolesFile
{
    public DateTime? BeganSyncDate { get; set; }

    public List<ServerRole> Roles { get; set; } = [];
}

public class ServerRole
{
    public string RoleId { get; set; } = "";

    public string? Name { get; set; }

    public List<int> UserIds { get; set; } = [];
}
