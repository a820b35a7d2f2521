using System.Text.Json.Serialization;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user as the server stores it. Every change returns a changed copy.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string? Username { get; init; }
    public string? DisplayName { get; init; }
    public string? Email { get; init; }
    public string? Sid { get; init; }
    public string? WindowsDomain { get; init; }
    public string? WindowsUsername { get; init; }
    public bool IsClient { get; init; }
    public bool IsDemo { get; init; }
    /// <summary>
    /// New users start active; only Deactivate clears it.
    /// </summary>
    public bool Active { get; init; } = true;
    public bool Archived { get; init; }
    public bool Deleted { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public int[] TeamIds { get; init; } = [];
    public int? PrimaryTeamId { get; init; }
    public DateTime? Watermark { get; init; }
    public string? EncryptedPassphrase { get; init; }

    /// <summary>
    /// Computed, so it is not written to storage.
    /// </summary>
    [JsonIgnore]
    public string? Name => DisplayName;

    /// <summary>
    /// CyveTor accounts are the server's own; the others come from Windows or a directory.
    /// </summary>
    [JsonIgnore]
    public bool IsInternal => UserType == "CyveTor";

    [JsonIgnore]
    public bool IsAdSynced => Sid is not null;

    /// <summary>
    /// E-mail, SID and domain come only from a UserSource; WindowsUsername is set only when there
    /// is a SID. DisplayName falls back to Username unless the source is a CyveTorUser.
    /// </summary>
    public static ServerUser Create(IUserSource userSource, string? encryptedPassphrase)
    {
        var source = userSource as UserSource;
        return new ServerUser
        {
            UserType = userSource.UserType,
            UserKey = userSource.UserKey,
            Username = userSource.Username,
            DisplayName = (userSource as CyveTorUser)?.DisplayName ?? userSource.Username,
            Email = source?.Email,
            Sid = source?.Sid,
            WindowsDomain = source?.DataSource?.Domain,
            WindowsUsername = source?.Sid is null ? null : userSource.Username,
            EncryptedPassphrase = encryptedPassphrase
        };
    }

    /// <summary>
    /// UserType is taken from authenticationSource, so "CyveTor" makes the user internal.
    /// </summary>
    public static ServerUser CreateNew(string authenticationSource, string userKey, string username, string name, string? email, string? phone, string? country, string? passwordHash, int failedPasswordAttemptCount, string? refreshToken) =>
        new()
        {
            UserType = authenticationSource,
            UserKey = userKey,
            Username = username,
            DisplayName = name,
            Email = email,
            Password = passwordHash
        };

    public ServerUser WithWatermark(DateTime watermark) => this with { Watermark = watermark };

    /// <summary>
    /// Keeps only the teams that the definition holds.
    /// </summary>
    public ServerUser WithTeams(TeamsDefinition teamsDefinition) =>
        this with { TeamIds = TeamIds.Where(teamsDefinition.DoesTeamExist).ToArray() };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { Active = false };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Lock(string lockSecretHash) => this with { LockSecret = lockSecretHash };

    /// <summary>
    /// Clears the lock and replaces password, token and cookie secret in one step.
    /// </summary>
    public ServerUser Unlock(string passwordHash, string tokenHash, string cookieSecretHash) =>
        this with { LockSecret = null, Password = passwordHash, Token = tokenHash, CookieSecret = cookieSecretHash };

    public ServerUser Update(string username, string? name, string userKey) =>
        this with { Username = username, DisplayName = name, UserKey = userKey };

    /// <summary>
    /// Unlike ResetPasswordHard, this also clears any pending reset secret and date.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string tokenHash, string cookieSecretHash) =>
        ResetPasswordHard(passwordHash, tokenHash, cookieSecretHash).RemoveResetPassword();

    public ServerUser ResetPasswordHard(string passwordHash, string tokenHash, string cookieSecretHash) =>
        this with { Password = passwordHash, Token = tokenHash, CookieSecret = cookieSecretHash };

    /// <summary>
    /// Takes the hash of the reset secret, not the secret.
    /// </summary>
    public ServerUser ForgetPassword(string passwordResetSecretHash, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecretHash, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
