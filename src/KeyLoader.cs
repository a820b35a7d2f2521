/// <summary>
/// Fills a profile's key arrays from its RSA provider: the public key blob and the full key blob.
/// </summary>
internal static class KeyLoader
{
    public static void LoadKeys(CryptoSettings settings)
    {
        settings.PublicKey = settings.CryptoProvider.ExportCspBlob(false);
        settings.PrivateKey = settings.CryptoProvider.ExportCspBlob(true);
    }
}

internal enum ProfileMode
{
    Default,
    NewFormat
}
