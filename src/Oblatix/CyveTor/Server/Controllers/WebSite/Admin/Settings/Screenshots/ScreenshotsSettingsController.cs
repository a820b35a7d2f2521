/*
 * Reads and saves the global screenshot settings behind ui-api/screenshotsSettings, and both
 * actions first assert that the caller may edit them. GET reads everything from one fresh
 * snapshot. It returns only the enabled flag when authentication is "OpenIdConnect", and otherwise
 * also the directory and retention days. POST checks the authentication type on the injected
 * snapshot. Outside OpenIdConnect it opens a global-scope updater, applies the change and commits
 * it. In OpenIdConnect mode POST returns without saving anything.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[SuppressMessage("ReSharper", "InconsistentNaming")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot  _appSettingsSnapshot;
    private readonly GlobalAppSettings           _globalAppSettings;

    public ScreenshotsSettingsController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings
    )
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot        = appSettingsSnapshot;
        _globalAppSettings          = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        // The authentication type and screenshot settings below both come from this one snapshot,
        // so they cannot disagree within a request.
        IGlobalAppSettingsSnapshot settingsSnapshot = _globalAppSettings.GetSnapshot();

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        ScreenshotsSettings screenshotsSettings = settingsSnapshot.GetScreenshotsSettings();

        // In this mode Dir and KeepDays stay null in the returned model.
        if (settingsSnapshot.AuthenticationType() == "OpenIdConnect")
            return new ScreenshotsSettingsViewModel
                   {
                       Enabled   = screenshotsSettings.Enabled
                   };

        return new ScreenshotsSettingsViewModel
               {
                   Enabled   = screenshotsSettings.Enabled,
                   KeepDays = screenshotsSettings.KeepDays,
                   Dir       = screenshotsSettings.Dir
               };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(
        bool     screenshotsEnabled,
        string   path,
        bool     isPathDefault,
        int?     daysLimitValue
    )
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Unlike GET, this reads the injected snapshot rather than taking a fresh one. In
        // OpenIdConnect mode the request still succeeds but stores nothing.
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                using IGlobalAppSettingsUpdater settingsUpdater = await _globalAppSettings
                    .GetUpdaterForGlobalScopeAsync(CancellationToken.None);

                // Enabling replaces the whole settings value. A default path is stored as null, so
                // isPathDefault true with path "D:\shots" saves null, and a null daysLimitValue is
                // stored as null too.
                settingsUpdater.SetScreenshotsSettings(
                    new ScreenshotsSettings(
                        true,
                        isPathDefault ? null : path,
                        null,
                        daysLimitValue,
                        true
                    )
                );

                // The action takes no token and commits with CancellationToken.None, so a dropped
                // client connection cannot abort the commit.
                await settingsUpdater.CommitAsync(CancellationToken.None);
            }
            else
            {
                using IGlobalAppSettingsUpdater settingsUpdater = await _globalAppSettings
                    .GetUpdaterForGlobalScopeAsync(CancellationToken.None);

                // Disabling sets only the enabled flag, so path and daysLimitValue are ignored.
                settingsUpdater.SetScreenshotsEnabled(screenshotsEnabled);

                await settingsUpdater.CommitAsync(CancellationToken.None);
            }
        }
    }
}

/// <summary>
/// Response shape for GET, where Dir and KeepDays are null when only the enabled flag is reported.
/// </summary>
public class ScreenshotsSettingsViewModel
{
    // ReSharper disable InconsistentNaming

    public bool Enabled { get; set; }
    public string? Dir { get; set; }
    public int? KeepDays { get; set; }

    // ReSharper restore  InconsistentNaming
}
