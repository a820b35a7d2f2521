/*
 * Backs the admin setup flow under ui-api/setup, and every action first asserts the CreateSetup
 * operation. GET returns the stored deployment content. checkUser reports whether the client
 * account is Valid, Invalid or Locked. It uses the user database when the authentication type is
 * "CyveTor" and Windows credential validation otherwise. POST sends the deployment content as an
 * indented camel-case JSON attachment, forcing an override value and filling in a default server
 * URL first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings           _globalAppSettings;
    private readonly IUserDatabase               _userDatabase;
    private readonly ILogger<SetupController>    _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger
    )
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings          = globalAppSettings;
        _userDatabase               = userDatabase;
        _logger                     = logger;
    }

    [HttpGet]
    [Route("")]
    [Authorize]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        IGlobalAppSettingsSnapshot settingsSnapshot = _globalAppSettings.GetSnapshot();

        DeploymentFileDto? clientSettings = settingsSnapshot.GetDeploymentContent();

        // The null-forgiving operator only silences the compiler, so with no saved deployment
        // content this returns null.
        return clientSettings!;
    }

    [HttpGet]
    [Route("checkUser")]
    [Authorize]
    public async Task<object> CheckUser(
        string clientUsername,
        string? clientPassword,
        bool updateClientPassword,
        CancellationToken   cancellationToken
    )
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            IGlobalAppSettingsSnapshot settingsSnapshot = _globalAppSettings.GetSnapshot();

            if (settingsSnapshot.AuthenticationType() == "CyveTor")
            {
                // Lowercasing the name makes "Admin" and "admin" query the same key.
                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", clientUsername.ToLower()
                                                            ),
                    cancellationToken
                );

                if (users.Length == 0)
                    return ClientValidStatus.Invalid;

                ServerUser? unlockedUser;

                // SingleOrDefault throws if more than one unlocked user matches, and the catch
                // below turns that into Invalid.
                unlockedUser = users.SingleOrDefault(user => user.LockSecret is null);

                // Matching users exist here, so when every one has a LockSecret the result is
                // Locked rather than Invalid.
                return unlockedUser != null ? ClientValidStatus.Valid : ClientValidStatus.Locked;
            }

            string[] userInfo;

            userInfo = clientUsername.Split('\\');

            switch (userInfo.Length)
            {
                default:
                    return ClientValidStatus.Invalid;

                case 2: break;
            }

            // When the password is not being changed, the password already stored in the
            // deployment content is checked instead. If none is stored, null is passed on.
            if (!updateClientPassword)
            {
                DeploymentFileDto?   clientSettings = _globalAppSettings.GetSnapshot().GetDeploymentContent();

                clientPassword = clientSettings?.Server?.Password;
            }

            return CheckWindowsUser(userInfo[0], userInfo[1], clientPassword)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            // Every failure is logged and reported as Invalid, so the caller never gets an error
            // response from this check.
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [HttpPost]
    [Route("")]
    [Authorize]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        IGlobalAppSettingsSnapshot settingsSnapshot = _globalAppSettings.GetSnapshot();

        Response.ContentType = MediaTypes.ApplicationJson;
        // The attachment header makes a browser save the response as a file instead of showing it.
        Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");

        // Starts from the stored content, or from an empty DTO when nothing has been saved yet.
        DeploymentFileDto? settings = settingsSnapshot.GetDeploymentContent() ?? new DeploymentFileDto();

        settings._override = "forbid";

        ClientSettingsServerDto server;

        // Creates the Server section if it is missing and attaches it to settings, so the URL
        // default below ends up in the output.
        server        = settings.Server ??= new ClientSettingsServerDto();
        // A URL that is already set is kept. Otherwise it is built from this request's scheme and
        // host.
        server.Url ??= $"{Request.Scheme}://{Request.Host}";

        // Null properties are left out and names are camel-cased, so unset optional fields do not
        // appear in the file.
        return Json(
            settings, new JsonSerializerSettings
                      {
                          Formatting         = Formatting.Indented,
                          NullValueHandling  = NullValueHandling.Ignore,
                          ContractResolver   = new CamelCasePropertyNamesContractResolver()
                      }
        );
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string user, string? password)
    {
        string?       machineName  = Environment.MachineName;
        // The name comparison ignores case. A domain part equal to this machine's name validates
        // against local accounts, and any other value is treated as a domain.
        ContextType contextType = domain.EqualsIgnoringCase(machineName) ? ContextType.Machine : ContextType.Domain;

        try
        {
            using (var pc = new PrincipalContext(contextType, domain))
            {
                // The PrincipalContext is disposed after the check. Any exception from creating it
                // or validating is logged and returns false, which CheckUser maps to Invalid.
                return pc.ValidateCredentials(user, password);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", user);
            return false;
        }
    }
}

public class SetupPostViewModel
{
    public string? ServerUrl                { get; set; }
    public string? DataFolderOption         { get; set; }
    public string? DataFolder               { get; set; }
    public string? LogOnAs                  { get; set; }
    public string? ClientUsername           { get; set; }
    public string? ClientPassword           { get; set; }
    public bool    UpdateClientPassword     { get; set; }
    public bool    UpdatePassword           { get; set; }
    public bool    LogOnAsFollowingMtAuth   { get; set; }
    public string? ClientUsernameMtAuth     { get; set; }
    public bool    SendAsFollowingUser      { get; set; }

}
