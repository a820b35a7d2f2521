/*
 * Registers XmlKeyRepository as a single instance and signs in HTTP Basic requests. The header's
 * user name picks a CyveTor user, and the password is checked against that user's stored hash. On
 * success the user is left in the request's items for later middleware, and the identity carries
 * the user id and name. A challenge adds a WWW-Authenticate header naming the CyveTor realm.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

/// <summary>
/// Registers the DataProtection key storage of CyveTor authentication.
/// </summary>
public class CyveTorAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<XmlKeyRepository>().SingleInstance();
    }
}

/// <summary>
/// HTTP Basic sign-in against the CyveTor users of the user database.
/// </summary>
public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Basic";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing or unparsable header, another scheme or an empty parameter gives NoResult
        // rather than Fail, so another scheme may still sign the request in.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName || header.Parameter is null)
            return AuthenticateResult.NoResult();

        string[] credentials;
        try
        {
            // Splitting at the first colon only lets the password hold colons: "ann:a:b" gives
            // user "ann" and password "a:b". Text with no colon gives one part and fails below.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Malformed credentials.");
        }

        if (credentials.Length != 2)
            return AuthenticateResult.Fail("Malformed credentials.");

        // The user name is lowercased before the lookup. SingleOrDefault throws if more than one
        // user matches.
        ServerUser[] users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", credentials[0].ToLowerInvariant()), Context.RequestAborted);
        ServerUser? user = users.SingleOrDefault();
        if (user is null || !passwordHasher.VerifyPassword(credentials[1], user.Password))
            return AuthenticateResult.Fail("Wrong user name or password.");

        // UiRequestAuthenticationMiddleware reads this item to put the user's context in place.
        Context.Items[typeof(ServerUser)] = user;
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username ?? "")], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The base handler then sets the status code, normally 401.
        Response.Headers.WWWAuthenticate = $"{SchemeName} realm=\"CyveTor\"";
        return base.HandleChallengeAsync(properties);
    }
}
