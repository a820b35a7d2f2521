/*
 * Returns, for an administration UI request, the ids of users who have an annual leave definition
 * for a given year. The handler loads every definition from the annual leave database and filters
 * them by year in memory, not in the query.
 */
using Oblatix.CyveTor.Shared.Mediator;

using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest(UiRequestAccess.OperationAdministration)]
public record GetUsersWithDefinedAnnualLeaveRequest(
    int Year
) : IRequest<GetUsersWithDefinedAnnualLeaveResponse>;

public record GetUsersWithDefinedAnnualLeaveResponse(
    int[] UserIds
);

public class GetUsersWithDefinedAnnualLeaveRequestHandler : IRequestHandler<GetUsersWithDefinedAnnualLeaveRequest, GetUsersWithDefinedAnnualLeaveResponse>
{
    private readonly AnnualLeaveDatabase _annualLeaveDaysDatabase;
    
    public GetUsersWithDefinedAnnualLeaveRequestHandler(AnnualLeaveDatabase annualLeaveDaysDatabase)
    {
        _annualLeaveDaysDatabase = annualLeaveDaysDatabase;
    }
    
    public async Task<GetUsersWithDefinedAnnualLeaveResponse> Handle(
        GetUsersWithDefinedAnnualLeaveRequest request,
        CancellationToken cancellationToken
    ) {
        var annualLeaveDaysDefinitions = await _annualLeaveDaysDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Ids keep the order of the loaded definitions, so a user with several definitions for the
        // year is listed once per definition, and a year with none yields an empty array.
        var usersWithDefinedAnnualLeaveDays = annualLeaveDaysDefinitions
            .Where(t => t.Year == request.Year)
            .Select(t => t.UserId)
            .ToArray();
        
        return new GetUsersWithDefinedAnnualLeaveResponse(usersWithDefinedAnnualLeaveDays);
    }
}
