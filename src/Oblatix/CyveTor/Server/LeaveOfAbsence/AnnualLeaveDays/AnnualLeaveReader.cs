using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

public record AnnualLeaveRemaining(int UserId, int TotalDaysRemaining);

public class AnnualLeaveReader(AnnualLeaveDatabase annualLeaveDatabase, LeaveService leaveService)
{
    /// <summary>
    /// For each user, the allowances of the years from fromYear to toYear less the annual leave
    /// taken in those years. A year without an allowance counts as none.
    /// </summary>
    public async IAsyncEnumerable<AnnualLeaveRemaining> GetAnnualLeaveRemainingAsync(int fromYear, int toYear, int[] userIds, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var allowances = await annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var taken = new List<LeaveTaken>();
        for (int year = fromYear; year <= toYear; year++)
            taken.AddRange(await leaveService.GetLeaveAsync(LeaveTypeId.AnnualLeave, year, cancellationToken).ConfigureAwait(false));

        foreach (int userId in userIds)
        {
            int allowed = allowances.Where(allowance => allowance.UserId == userId && allowance.Year >= fromYear && allowance.Year <= toYear).Sum(allowance => allowance.Days);
            yield return new AnnualLeaveRemaining(userId, allowed - taken.Where(leave => leave.UserId == userId).Sum(leave => leave.Days));
        }
    }
}
