/*
 * Saves whether the annual leave allowance is turned on, from an administration UI request. The
 * handler checks the caller's token for the edit-leave operation, opens a settings updater, sets
 * the flag and commits it.
 */
using Oblatix.CyveTor.Shared.Mediator;

using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest(UiRequestAccess.OperationAdministration)]
public record SaveAnnualLeaveEnabledSettingRequest(
    bool Enabled
) : IRequest<Unit>;

public class SaveAnnualLeaveEnabledSettingRequestHandler : IRequestHandler<SaveAnnualLeaveEnabledSettingRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly GlobalAppSettings _appSettings;
    
    public SaveAnnualLeaveEnabledSettingRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IMultitenancySettings multitenancySettings,
        GlobalAppSettings appSettings
    ) {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _appSettings = appSettings;
    }
    
    public async Task<Unit> Handle(
        SaveAnnualLeaveEnabledSettingRequest request,
        CancellationToken cancellationToken
    ) {
        // This check comes before any updater is opened and applies on top of the access the
        // attribute already requires.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);
        
        // With multitenancy on, the updater from GetUpdaterAsync is used, otherwise the
        // global-scope one, and the using declaration disposes it after the commit.
        using var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        
        // Only true passes through as a value: Enabled true sets true, while Enabled false passes
        // null rather than false.
        updater.SetAnnualLeaveAllowanceEnabled(request.Enabled ? request.Enabled : null);

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        
        return Unit.Value;
    }
}
