using System.Xml.Linq;

namespace Oblatix.EncodingUtils.Extensions;

/// <summary>
/// Encrypts a passphrase with the server's key storage key and IV, as Base64.
/// </summary>
public static class PassphraseEncryption
{
    public static string Encrypt(string passphrase) =>
        Convert.ToBase64String(XmlAesCipher.EncryptXml(new XElement("passphrase", passphrase)));
}
