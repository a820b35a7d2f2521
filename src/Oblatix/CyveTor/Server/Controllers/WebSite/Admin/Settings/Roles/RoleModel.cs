/*
 * Holds one role's identifier, name, member users and default flag, each nullable so any may be
 * absent.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles;

public class RoleModel
{
    // ReSharper disable InconsistentNaming
    public string?    RoleId { get; set; }
    public string?    Name { get; set; }
    public string[]?  Users { get; set; }
    public bool?      IsDefault { get; set; }
    // ReSharper restore InconsistentNaming
}
