/*
 * Tests the licensing crypto helpers: the licence key hash, and the RSA and AES helpers of
 * SettingsXmlHelper, each checked by a round trip or against the framework's own result.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Server.Licensing;

namespace CyveTor.Server.Tests;

public class CryptoHelperTests
{
    [Fact]
    public void LicenseKeyHashIsTheBase64OfTheKeysMd5()
    {
        string hash = LicenseKeyHashGenerator.GenerateHash("ABC-123");

        // MD5 gives 16 bytes, which Base64 writes as 24 characters including padding.
        Assert.Equal(24, hash.Length);
        Assert.Equal(Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes("ABC-123"))), hash);
    }

    [Fact]
    public void SettingsXmlHelperSignsWrapsAndEncrypts()
    {
        using var rsa = new RSACryptoServiceProvider(1024);
        byte[] data = Encoding.UTF8.GetBytes("settings");
        byte[] signature = SettingsXmlHelper.SignSha1(rsa, data);
        Assert.True(SettingsXmlHelper.VerifySha1(rsa, data, signature));
        // The same signature must fail against changed data.
        Assert.False(SettingsXmlHelper.VerifySha1(rsa, Encoding.UTF8.GetBytes("changed"), signature));

        using var aes = Aes.Create();
        using var unwrapped = Aes.Create();
        // Wrapping and unwrapping with one RSA key must restore both the AES key and the IV into a
        // fresh instance.
        SettingsXmlHelper.UnwrapSymmetricKey(rsa, unwrapped, SettingsXmlHelper.WrapSymmetricKey(rsa, aes));
        Assert.Equal(aes.Key, unwrapped.Key);
        Assert.Equal(aes.IV, unwrapped.IV);

        byte[] encrypted = SettingsXmlHelper.EncryptString(aes, "secret text");
        Assert.NotEqual(Encoding.UTF8.GetBytes("secret text"), encrypted);
        // Decrypting with the unwrapped copy shows that the wrapped key alone is enough to read
        // the text back.
        Assert.Equal("secret text", SettingsXmlHelper.DecryptString(unwrapped, encrypted));
    }
}
