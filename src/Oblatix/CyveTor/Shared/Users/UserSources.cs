using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Where a user comes from: its type and its key within that type.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string? Username { get; }

    string? EncryptionPassphrase => null;

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public class UserDetails
{
    public string? Name { get; set; }
}

/// <summary>
/// A user of the server's own sign-in. The key is the lower-cased user name.
/// </summary>
public class CyveTorUser(string username, string displayName, string password, string token, string cookieSecret, string lockSecret, string passwordResetSecret) : IUserSource
{
    public string UserType => "CyveTor";
    public string UserKey => Username?.ToLowerInvariant() ?? "";
    public string? Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails { Name = DisplayName });
}

public enum ServerUserOperation
{
    CanReadServerUser,
    CanSetUserPassword,
    CanSendPasswordResetLink,
    IsDemo,
    CanBeRenamed
}

public class UserNotFoundException : Exception
{
}

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => $"{userType}:{userKey}";
}

/// <summary>
/// Secrets are stored and compared as lower-case hex SHA-256; the names tell what is hashed.
/// </summary>
public static class SecretHasher
{
    public static string CalculateSha256Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static string Hash(string value) => CalculateSha256Hash(value);

    public static string HashForComparison(string value) => CalculateSha256Hash(value);

    public static string HashSecret(string value) => CalculateSha256Hash(value);

    public static string HashToken(string value) => CalculateSha256Hash(value);
}
