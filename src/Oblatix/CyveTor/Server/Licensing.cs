using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server;

internal enum LicenseKeyKind
{
    Free,
    Paid
}

/// <summary>
/// The stored key and the details the licence check gave for it.
/// </summary>
internal record LicenseDetails(LicenseKey SourceLicense, LicenseDetails2 AggregateLicense)
{
    public static readonly LicenseDetails Free = new(LicenseKey.Empty, new LicenseDetails2(true, null, null, null));
}

/// <summary>
/// Stores the formatted key in the global client settings, where LicenseResolver reads it.
/// </summary>
internal class LicenseWriter(GlobalAppSettings globalAppSettings)
{
    public async Task WriteLicenseAsync(LicenseKey licenseKey, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        updater.SetLicense(licenseKey.FormatKey());
        await updater.CommitAsync(cancellationToken);
    }
}

internal static class ArgumentGuard
{
    public static T NotNull<T>(T? value) where T : class =>
        value ?? throw new ArgumentNullException(nameof(value));
}
