/*
 * Encrypts and decrypts XElements with AES, using Aes.Create defaults and a key and IV held in
 * static state. SetKey and SetIv must both be called first; otherwise either method throws
 * InvalidOperationException. Encryption saves the element through a CryptoStream into memory.
 * Decryption writes the cipher bytes through a decrypting stream and parses the plain XML that
 * results.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlAesCipher
{
    private static Func<byte[]>? _encryptionKey;
    private static Func<byte[]>? _encryptionIv;

    internal static void SetKey(byte[] key)
    {
        _encryptionKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _encryptionIv = () => iv;
    }

    public static byte[] EncryptXml(XElement element)
    {
        if (_encryptionKey == null || _encryptionIv == null)
            throw new InvalidOperationException();

        using Aes aes = Aes.Create();
        using ICryptoTransform encryptor = aes.CreateEncryptor(_encryptionKey(), _encryptionIv());
        using MemoryStream ms = new();
        using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
        element.Save(cs);
        // FlushFinalBlock writes the padded last block; without it the output would be cut short
        // and could not be decrypted.
        cs.FlushFinalBlock();
        var bytes = ms.ToArray();
        ms.Position = 0;
        return bytes;
    }

    public static XElement DecryptXml(byte[] encryptedBytes)
    {
        if (_encryptionKey == null || _encryptionIv == null)
            throw new InvalidOperationException();

        using Aes aes = Aes.Create();
        using ICryptoTransform decryptor = aes.CreateDecryptor(_encryptionKey(), _encryptionIv());
        using MemoryStream ms = new();
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);
        cs.Write(encryptedBytes.AsSpan());
        cs.FlushFinalBlock();
        // Rewinds the stream so XElement.Load reads the decrypted XML from its start.
        ms.Position = 0;
        return XElement.Load(ms);
    }
}
