/*
 * Record naming an Active Directory domain by its name alone.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);
