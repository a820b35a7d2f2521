/*
 * Reads the license text from the global client settings and parses it into a key. Free keys map
 * to fixed free details, and paid keys are completed with countersign information from the details
 * source.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;

internal class LicenseResolver {
    private readonly GlobalAppSettings _settings;

    private readonly LicenseDetailsSource _info;

    public LicenseResolver(GlobalAppSettings settings, LicenseDetailsSource info) {
        _settings = settings;
        _info = info;
    }

    public LicenseDetails? Resolve() {
        var globalScopeSnapshot = _settings.GetSnapshotForGlobalScope(null, false);
        var clientSettingsDto = globalScopeSnapshot.GetClientSettings().DeserializeGlobal();
        var licensingDto = clientSettingsDto?.Licensing;
        ArgumentGuard.NotNull(licensingDto);

        LicenseKey? licenseKey = LicenseKey.Parse(licensingDto?.License);

        // A blank or whitespace license setting yields null rather than free details.
        if (licenseKey == null) {
            return null;
        }

        if (licenseKey.Kind == LicenseKeyKind.Free) {
            return LicenseDetails.Free;
        }

        // The trimmed name and code are passed on, and a null answer from the source makes the
        // whole result null.
        var licenseDetails = _info.GetCounterSignInfo(licenseKey.Name, licenseKey.Code);

        if (licenseDetails == null) {
            return null;
        }

        return new LicenseDetails(licenseKey, licenseDetails);
    }
}
