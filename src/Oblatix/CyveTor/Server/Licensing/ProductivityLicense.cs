namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The productivity features follow the stored licence: only a paid licence that the licence
/// check accepted turns them on.
/// </summary>
public class ProductivityLicense
{
    private readonly LicenseResolver _licenseResolver;

    internal ProductivityLicense(LicenseResolver licenseResolver)
    {
        _licenseResolver = licenseResolver;
    }

    public bool IsLicensed => _licenseResolver.Resolve()?.SourceLicense.Kind == LicenseKeyKind.Paid;
}
