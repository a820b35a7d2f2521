using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

public interface IDataSourceAccount
{
    string? Name { get; }
    string? Email { get; }
    string? Sid { get; }
    string? Domain { get; }
    DataSourceType Source { get; }
}

public record DataSourceAccount(string? Name, string? Email, string? Sid, string? Domain, DataSourceType Source) : IDataSourceAccount;

/// <summary>
/// One place to search for user accounts.
/// </summary>
[SupportedOSPlatform("windows")]
public interface ISingleAccountDataSource
{
    DataSourceType Source { get; }

    string? Domain { get; }

    PrincipalContext CreateContext();
}

/// <summary>
/// The accounts of the domain this machine belongs to.
/// </summary>
[SupportedOSPlatform("windows")]
public class ActiveDirectoryDomainAccountDataSource : ISingleAccountDataSource
{
    public DataSourceType Source => DataSourceType.ActiveDirectory;

    /// <summary>
    /// The domain of the account the process runs as.
    /// </summary>
    public string? Domain => Environment.UserDomainName;

    public PrincipalContext CreateContext() => new(ContextType.Domain);
}

/// <summary>
/// The local accounts of this machine.
/// </summary>
[SupportedOSPlatform("windows")]
public class LocalMachineAccountDataSource : ISingleAccountDataSource
{
    public DataSourceType Source => DataSourceType.LocalMachine;

    /// <summary>
    /// Local accounts carry the machine name as their domain.
    /// </summary>
    public string? Domain => Environment.MachineName;

    public PrincipalContext CreateContext() => new(ContextType.Machine);
}

/// <summary>
/// Searches one data source for its user accounts.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MultipleAccountFinder(ISingleAccountDataSource dataSource, ILogger logger) : IDisposable
{
    /// <summary>
    /// Opened once per finder and closed only by Dispose, so each finder must be disposed.
    /// </summary>
    private readonly PrincipalContext _context = dataSource.CreateContext();

    /// <summary>
    /// Every account, or with a date only those changed since then.
    /// </summary>
    public IEnumerable<IDataSourceAccount> SearchForMultipleAccounts(DateTime? since)
    {
        // An empty UserPrincipal as the example matches every user of the context.
        using var searcher = new PrincipalSearcher(new UserPrincipal(_context));
        foreach (UserPrincipal principal in searcher.FindAll().OfType<UserPrincipal>())
        {
            DateTime? changed = (principal.GetUnderlyingObject() as DirectoryEntry)?.Properties["whenChanged"]?.Value as DateTime?;
            // Both sides in UTC so local and UTC times compare as the same moment; an account
            // without whenChanged, or changed exactly at since, is returned.
            if (since.HasValue && changed.HasValue && changed.Value.ToUniversalTime() < since.Value.ToUniversalTime())
                continue;

            // Lazy: the search runs while the caller enumerates, so the finder must not be
            // disposed before then.
            yield return Account(principal);
        }
    }

    public IDataSourceAccount? GetAccountDetailsFromSid(string sid)
    {
        UserPrincipal? principal = UserPrincipal.FindByIdentity(_context, IdentityType.Sid, sid);
        if (principal is null)
            logger.LogDebug("No account has the SID {sid}.", sid);
        return principal is null ? null : Account(principal);
    }

    public void Dispose() => _context.Dispose();

    /// <summary>
    /// Falls back to the SAM account name when there is no display name.
    /// </summary>
    private DataSourceAccount Account(UserPrincipal principal) =>
        new(principal.DisplayName ?? principal.SamAccountName, principal.EmailAddress, principal.Sid?.Value, dataSource.Domain, dataSource.Source);
}
