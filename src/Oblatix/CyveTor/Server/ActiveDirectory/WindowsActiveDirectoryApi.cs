/*
 * Lists the domain names of the current Active Directory forest through System.DirectoryServices,
 * behind an interface so that callers need not depend on Windows.
 */
using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Server.ActiveDirectory;

public interface IActiveDirectoryApi
{
    /// <summary>
    /// The domains of the forest this machine belongs to.
    /// </summary>
    IEnumerable<ActiveDirectoryDomain> GetDomains();
}

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
    public IEnumerable<ActiveDirectoryDomain> GetDomains()
    {
        using var forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest();
        // ToArray reads every domain before the using disposes the forest on return, so a lazy
        // query never runs after disposal.
        return forest.Domains
            .Cast<System.DirectoryServices.ActiveDirectory.Domain>()
            .Select(domain => new ActiveDirectoryDomain(domain.Name))
            .ToArray();
    }
}
