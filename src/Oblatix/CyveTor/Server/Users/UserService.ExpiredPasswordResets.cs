/*
 * Loads every user and, for each holding a reset secret whose reset date is missing or over a day
 * old, saves what RemoveResetPassword returns, one save at a time.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
  #region IUserService members

  public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
  {
    using var profilerScope = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);

    var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

    // Runs lazily inside the loop below; a missing date counts as stale, and a date 30 hours back
    // gives TotalDays 1.25, which passes, while exactly 24 hours does not.
    var expiredPasswordResets =
      from user in serverUsers
      where user.PasswordResetSecret != null
        && (user.PasswordResetDate == null || DateTime.Now.Subtract(user.PasswordResetDate.Value).TotalDays > 1)
      select user;

    foreach (var expiredPasswordReset in expiredPasswordResets)
    {
      await _userDatabase.SaveAsync(
        expiredPasswordReset.RemoveResetPassword(),
        cancellationToken).ConfigureAwait(false);
    }
  }

  #endregion
}
