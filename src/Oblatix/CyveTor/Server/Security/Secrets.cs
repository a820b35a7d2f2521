/*
 * Hashes passwords with PBKDF2 and makes random tokens. HashPassword and VerifyPassword share
 * Derive, so a stored hash verifies only with the same iteration count, SHA-256 and 32-byte
 * output.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// PBKDF2 with SHA-256 and a random salt, stored as "salt:hash" in Base64.
/// </summary>
public class PasswordHasher
{
    private const int Iterations = 100_000;

    public string HashPassword(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(Derive(password, salt))}";
    }

    public bool VerifyPassword(string password, string? passwordHash)
    {
        // Base64 never contains a colon, so a stored hash splits into exactly two parts. A null
        // hash or any other shape gives false.
        string[] parts = passwordHash?.Split(':') ?? [];
        if (parts.Length != 2)
            return false;

        return CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes give a 44-character Base64 string.
    /// </summary>
    public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
