using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Screenshots.Settings;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The start's settings, read when asked, and the stored settings: one JSON file per settings
/// scope under the data folder's settings folder.
/// </summary>
public class GlobalAppSettings(IConfiguration configuration)
{
    /// <summary>
    /// A relative or missing DataDir ("data") is resolved against the current working directory.
    /// </summary>
    public string DataDir => Path.GetFullPath(configuration["DataDir"] ?? "data");

    public string? DirectoryServiceDomain => configuration["DirectoryServiceDomain"];

    /// <summary>
    /// The stored settings are read once when the snapshot is made; configuration values are read
    /// on each call.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot() =>
        new GlobalAppSettingsSnapshot(configuration, DataDir, Store(SettingsScope.Global).Read());

    /// <summary>
    /// Tenant and watch have no effect; every call gets the global snapshot.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(string? tenantId, bool watch) => GetSnapshot();

    /// <summary>
    /// There are no tenants of their own here, so the default scope is the global one.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterForGlobalScopeAsync(cancellationToken);

    /// <summary>
    /// Exactly one scope is allowed: Single throws on none or several.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken) =>
        Task.FromResult<IGlobalAppSettingsUpdater>(new GlobalAppSettingsUpdater(Store(scopes.Single())));

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([SettingsScope.Global], cancellationToken);

    /// <summary>
    /// One file per scope; two scopes with the same type and id share a file.
    /// </summary>
    private JsonFileStore<JsonObject> Store(SettingsScope scope) =>
        new(this, Path.Combine("settings", $"{scope.ScopeType}-{scope.Id}.json"));
}

public interface IGlobalAppSettingsSnapshot
{
    string DataDir();

    /// <summary>
    /// CyveTor, Windows or OpenIdConnect.
    /// </summary>
    string AuthenticationType();

    bool MultitenancyEnabled();

    ScreenshotsSettings GetScreenshotsSettings();

    DeploymentFileDto? GetDeploymentContent();

    JsonNode? GetClientSettings();
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    void SetScreenshotsSettings(ScreenshotsSettings screenshotsSettings);

    void SetScreenshotsEnabled(bool enabled);

    void SetAnnualLeaveAllowanceEnabled(bool? enabled);

    void SetLicense(string license);

    void SetMultitenancyEnabled(bool enabled);

    List<CustomWorkTime> GetWorkTimeCustomWorkTime();

    void SetWorkTimeCustomWorkTime(List<CustomWorkTime> customWorkTime);

    IEnumerable<string> GetAllRootKeys();

    void Delete(string key, DeleteOptions options);

    void CollectUserEmailReportGarbage(int userId, ILogger logger);

    Task CommitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// A user's own working hours, in place of the default ones.
/// </summary>
public record CustomWorkTime(int UserId, double HoursPerDay);

internal class GlobalAppSettingsSnapshot(IConfiguration configuration, string dataDir, JsonObject stored) : IGlobalAppSettingsSnapshot
{
    public string DataDir() => dataDir;

    public string AuthenticationType() => configuration["AuthenticationType"] ?? "CyveTor";

    /// <summary>
    /// A stored value wins over configuration; missing in both gives false.
    /// </summary>
    public bool MultitenancyEnabled() =>
        stored["multitenancyEnabled"]?.GetValue<bool>() ?? configuration.GetValue<bool>("MultitenancyEnabled");

    /// <summary>
    /// Without a stored section, screenshots are off.
    /// </summary>
    public ScreenshotsSettings GetScreenshotsSettings() =>
        stored["screenshots"]?.Deserialize<ScreenshotsSettings>(JsonFileStore.Options) ?? new ScreenshotsSettings(false, null, null, null, false);

    /// <summary>
    /// Read with Newtonsoft.Json through the JSON text, not with System.Text.Json.
    /// </summary>
    public DeploymentFileDto? GetDeploymentContent() =>
        stored["deploymentContent"] is { } content ? Newtonsoft.Json.JsonConvert.DeserializeObject<DeploymentFileDto>(content.ToJsonString()) : null;

    public JsonNode? GetClientSettings() => stored["clientSettings"];
}

/// <summary>
/// Changes a copy of the scope's settings; only CommitAsync writes them, so disposing without a
/// commit writes nothing.
/// </summary>
internal class GlobalAppSettingsUpdater(JsonFileStore<JsonObject> store) : IGlobalAppSettingsUpdater
{
    /// <summary>
    /// Read once here; CommitAsync replaces the whole file with this copy, so changes stored by
    /// others meanwhile are lost.
    /// </summary>
    private readonly JsonObject _settings = store.Read();

    public void SetScreenshotsSettings(ScreenshotsSettings screenshotsSettings) =>
        _settings["screenshots"] = JsonSerializer.SerializeToNode(screenshotsSettings, JsonFileStore.Options);

    /// <summary>
    /// Section creates the screenshots object when missing, so this works on empty settings.
    /// </summary>
    public void SetScreenshotsEnabled(bool enabled) => Section("screenshots")["enabled"] = enabled;

    /// <summary>
    /// Null stores a JSON null; it does not remove the key.
    /// </summary>
    public void SetAnnualLeaveAllowanceEnabled(bool? enabled) => _settings["annualLeaveAllowanceEnabled"] = enabled;

    public void SetLicense(string license) => Section("clientSettings", "licensing")["license"] = license;

    public void SetMultitenancyEnabled(bool enabled) => _settings["multitenancyEnabled"] = enabled;

    public List<CustomWorkTime> GetWorkTimeCustomWorkTime() =>
        _settings["workTimeCustomWorkTime"]?.Deserialize<List<CustomWorkTime>>(JsonFileStore.Options) ?? [];

    public void SetWorkTimeCustomWorkTime(List<CustomWorkTime> customWorkTime) =>
        _settings["workTimeCustomWorkTime"] = JsonSerializer.SerializeToNode(customWorkTime, JsonFileStore.Options);

    /// <summary>
    /// Copied to an array so that keys can be deleted while the result is enumerated.
    /// </summary>
    public IEnumerable<string> GetAllRootKeys() => _settings.Select(setting => setting.Key).ToArray();

    /// <summary>
    /// Removing a key that is not there changes nothing.
    /// </summary>
    public void Delete(string key, DeleteOptions options) => _settings.Remove(key);

    /// <summary>
    /// Drops the scope's e-mail report entries that are sent to the user.
    /// </summary>
    public void CollectUserEmailReportGarbage(int userId, ILogger logger)
    {
        if (_settings["emailReports"] is not JsonArray reports)
            return;

        // Collected first because the array cannot change while enumerated; null entries and
        // entries without userId are kept.
        var garbage = reports.Where(report => report?["userId"]?.GetValue<int>() == userId).ToArray();
        foreach (var report in garbage)
            reports.Remove(report);

        logger.LogDebug("Removed {count} e-mail reports of user {userId}.", garbage.Length, userId);
    }

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        store.Update(stored =>
        {
            // Clear, then copy, so deleted keys are gone from the file too. DeepClone because a
            // JsonNode can have only one parent and _settings keeps its nodes.
            stored.Clear();
            foreach (var (key, value) in _settings)
                stored[key] = value?.DeepClone();
        });
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Creates missing levels: ("clientSettings", "licensing") makes both when absent. A level
    /// holding a non-object throws InvalidCastException.
    /// </summary>
    private JsonObject Section(params string[] path)
    {
        JsonObject section = _settings;
        foreach (var key in path)
            section = (JsonObject)(section[key] ??= new JsonObject());
        return section;
    }
}
