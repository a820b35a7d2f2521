/*
 * Answers an administration UI request with each listed user's remaining annual leave for the year
 * before the one the client sends. The handler subtracts one from the given year and asks the
 * annual leave reader for that single year, limited to the given user ids. It then copies each
 * returned row into a model tagged with that year.
 */
using Oblatix.CyveTor.Shared.Mediator;

using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest(UiRequestAccess.OperationAdministration)]
public record GetRemainingAnnualLeaveForPreviousYearRequest(
    int CurrentYear,
    int[] UserIds
) : IRequest<GetRemainingAnnualLeaveForPreviousYearResponse>;

public record GetRemainingAnnualLeaveForPreviousYearResponse(
    UserRemainingAnnualLeaveForYearModel[] RemainingAnnualLeaves
);

public record UserRemainingAnnualLeaveForYearModel(
    int Year,
    int UserId,
    int RemainingDays
);

public class GetRemainingAnnualLeaveForPreviousYearRequestHandler : IRequestHandler<GetRemainingAnnualLeaveForPreviousYearRequest, GetRemainingAnnualLeaveForPreviousYearResponse>
{
    private readonly AnnualLeaveReader _annualLeaveReader;
    
    public GetRemainingAnnualLeaveForPreviousYearRequestHandler(AnnualLeaveReader annualLeaveReader)
    {
        _annualLeaveReader = annualLeaveReader;
    }
    
    public async Task<GetRemainingAnnualLeaveForPreviousYearResponse> Handle(
        GetRemainingAnnualLeaveForPreviousYearRequest request,
        CancellationToken cancellationToken
    ) {
        // For CurrentYear 2025 this gives 2024, and the same value is passed as both start and end
        // below, so only one year is read.
        var year = request.CurrentYear - 1;

        // Rows are mapped one by one and gathered into an array, and Year comes from the local
        // value rather than from the row.
        var remainingAnnualLeave = await _annualLeaveReader.GetAnnualLeaveRemainingAsync(
            year, year, request.UserIds, cancellationToken
        ).Select(t =>
            new UserRemainingAnnualLeaveForYearModel(
                Year: year,
                UserId: t.UserId,
                RemainingDays: t.TotalDaysRemaining
            )
        ).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        
        return new GetRemainingAnnualLeaveForPreviousYearResponse(remainingAnnualLeave);
    }
}
