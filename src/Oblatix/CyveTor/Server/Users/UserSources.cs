using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public enum DataSourceType
{
    LocalMachine,
    ActiveDirectory
}

public record DataSource(DataSourceType Type, string? Domain);

/// <summary>
/// A user from Windows or a directory, or one made by hand.
/// </summary>
public interface IWindowsUserSource : IUserSource
{
    string? Sid { get; }
}

/// <summary>
/// A user found in a data source: a Windows user keyed by its SID, or, without a SID, a user made
/// by hand and keyed by the lower-cased user name.
/// </summary>
public class UserSource(string username, string? email = null, string? sid = null, DataSource? dataSource = null, bool isPrivate = false) : IWindowsUserSource
{
    public string UserType => Sid is null ? "Manual" : "Windows";
    public string UserKey => Sid ?? Username.ToLowerInvariant();
    public string Username { get; } = username;
    public string? Email { get; } = email;
    public string? Sid { get; } = sid;
    public DataSource? DataSource { get; } = dataSource;
    public bool IsPrivate { get; } = isPrivate;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails { Name = Username });
}

/// <summary>
/// A tracker client's user as its data source reports it.
/// </summary>
public class DataSourceUserSource(IDataSourceAccount account) : IUserSource
{
    public string UserType => "Windows";
    public string UserKey => account.Sid ?? account.Name ?? "";
    public string? Username => account.Name;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails { Name = account.Name });
}
