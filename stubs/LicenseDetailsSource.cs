namespace Oblatix.CyveTor.Server;

// Stand-in for the licence check against the maker's licence parameters, which this project
// does not hold. It refuses every key: no name, key, setting or switch passes it.
internal class LicenseDetailsSource
{
    public LicenseDetails2? LoadLicense(string? licenseName, string? licenseKey) => null;

    public LicenseDetails2? GetCounterSignInfo(string? name, string? code) => null;
}
