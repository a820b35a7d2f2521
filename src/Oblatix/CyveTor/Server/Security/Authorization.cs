using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public enum Operation
{
    CreateSetup,
    EditLeave,
    EditScreenshotsSettings,
    EditSettings,
    EditTimelines,
    ViewUsers
}

/// <summary>
/// What the signed-in user may do: the admin account every operation, other users none.
/// </summary>
public class AuthorizationToken
{
    public static readonly AuthorizationToken NotSet = new(false);

    private readonly bool _allOperations;

    private AuthorizationToken(bool allOperations)
    {
        _allOperations = allOperations;
    }

    public static AuthorizationToken For(ServerUser user) => new(user.UserId == UserDatabase.AdminUserId);

    public bool IsAuthorized(Operation operation) => _allOperations;

    /// <summary>
    /// Throws UnauthorizedAccessException, which the request pipeline answers with 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}

public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope SettingsScope);

public interface IUserAccessor
{
    ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Puts the context in place until the returned scope is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

/// <summary>
/// Holds the current user context for the running request or task.
/// </summary>
public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private static readonly AsyncLocal<UserContext?> Current = new();

    public ServerUser User => Current.Value?.User ?? throw new InvalidOperationException("No user is signed in.");

    public AuthorizationToken Token => Current.Value?.Token ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        UserContext? previous = Current.Value;
        Current.Value = userContext;
        return new Scope(() => Current.Value = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
