using System.IO;
using System.Xml.Linq;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

/// <summary>
/// Implements <see cref="IXmlRepository"/> which stores all elements in
/// a directory under the app's data directory, each in its own file.
/// The element content is encrypted for additional security.
/// </summary>
internal class XmlKeyRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettings;
    private readonly ILogger _logger;

    public XmlKeyRepository(
        IGlobalAppSettingsSnapshot globalAppSettings,
        ILoggerFactory loggerFactory)
    {
        _globalAppSettings = globalAppSettings;
        _logger = loggerFactory.CreateLogger<CyveTorAuthenticationModule>();
    }

    /// <inheritdoc />
    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var directory = GetDirectory();
        if (!directory.Exists)
            return Array.Empty<XElement>();

        // Only top-level entries are read. A file that cannot be read or decrypted becomes null
        // and is filtered out, so one bad file does not stop the other keys from loading.
        var elements = directory
            .EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly)
            .Select(ReadFromFile)
            .Where(e => e != null)
            .ToArray();

        return elements!;
    }

    /// <inheritdoc />
    public void StoreElement(XElement? element, string friendlyName)
    {
        if (element is null)
            throw new ArgumentNullException(nameof(element));

        // Only letters, digits and hyphens are allowed (DataProtection names keys "key-<guid>"),
        // so the name cannot carry path separators or ".." into the file path built below.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => Char.IsLetterOrDigit(c) || c == '-'))
            throw new InvalidOperationException($"The friendly name provided '{friendlyName}' is not valid.");

        var directory = GetDirectory();
        directory.Create();

        var destinationFilename = Path.Combine(directory.FullName, $"{friendlyName}.xml");
        File.WriteAllBytes(destinationFilename, XmlAesCipher.EncryptXml(element));
        _logger.LogInformation(
            $"Stored element with friendly name {friendlyName} in file {destinationFilename}.");
    }

    private XElement? ReadFromFile(FileSystemInfo file)
    {
        return ReadFromFile(file.FullName);
    }

    private XElement? ReadFromFile(string file)
    {
        try
        {
            var content = File.ReadAllBytes(file);
            return XmlAesCipher.DecryptXml(content);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error on reading DataProtection key file {file}.",
                file);

            // The file is kept: a failure may pass (a lock, or a key or IV set back to the one it
            // was written with), and deleting it would lose the key for good.
            return null;
        }
    }

    private DirectoryInfo GetDirectory()
    {
        var directory = new DirectoryInfo(Path.Combine(_globalAppSettings.DataDir(), "DataProtectionKeys"));
        return directory;
    }
}
