namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// One scope of stored settings; each scope is kept in its own file.
/// </summary>
public record SettingsScope(string ScopeType, string Id)
{
    public static readonly SettingsScope Global = new("Global", "global");
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}

public enum DeleteOptions
{
    None
}
