using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Database;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The tracker client's deployment file. Options other than the server's are kept as they are
/// stored.
/// </summary>
public class DeploymentFileDto
{
    public string? _override { get; set; }

    public ClientSettingsServerDto? Server { get; set; }

    [Newtonsoft.Json.JsonExtensionData]
    public IDictionary<string, JToken>? Options { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }

    [Newtonsoft.Json.JsonExtensionData]
    public IDictionary<string, JToken>? Options { get; set; }
}

/// <summary>
/// Client settings of the global scope; the licensing section is always there.
/// </summary>
public class ClientSettingsDto
{
    public LicensingDto Licensing { get; set; } = new();
}

public class LicensingDto
{
    public string? License { get; set; }
}

public static class ClientSettingsDtoExtensions
{
    public static ClientSettingsDto? DeserializeGlobal(this JsonNode? clientSettings) =>
        clientSettings is null ? new ClientSettingsDto() : clientSettings.Deserialize<ClientSettingsDto>(JsonFileStore.Options);
}
