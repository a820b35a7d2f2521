/*
 * Starts the real program in memory over its own data folder, with fixed key-storage and admin
 * settings, and gives tests ways to reach it. WriteData and ReadData work on JSON files in that
 * folder. Client sends HTTP requests as the admin, as another user or anonymously. AddUser and
 * Scope reach the program's own services and container directly, and Scope puts a user context in
 * place for the services it resolves. Everything the program logs is collected as formatted text
 * in Log. Test parallelization is switched off for the whole assembly.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using Autofac;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Users;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveTor.Server.Tests;

/// <summary>
/// The server as its start builds it, over a data folder of its own.
/// </summary>
public sealed class TestServer : WebApplicationFactory<Program>
{
    /// <summary>
    /// Passed as the KeyStorage:Key and KeyStorage:Iv settings of every server built here, unless a
    /// constructor setting with the same name replaces them.
    /// </summary>
    public const string Key = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";
    public const string Iv = "0f0e0d0c0b0a09080706050403020100";
    /// <summary>
    /// Used both as the AdminPassword setting and as the default password of Client, so a plain
    /// Client() call signs in as the admin.
    /// </summary>
    public const string AdminPassword = "admin-secret";

    /// <summary>
    /// Configuration keys in colon path form, with null allowed as a value; ConfigureWebHost hands
    /// them to the host builder.
    /// </summary>
    private readonly Dictionary<string, string?> _settings;

    /// <summary>
    /// Settings given here are applied after the defaults, so a tuple with the same name replaces a
    /// default. A ("DataDir", x) tuple changes only what the program sees; the DataDir property,
    /// and so WriteData and ReadData, still use the constructor's folder.
    /// </summary>
    public TestServer(string? dataDir = null, params (string Name, string Value)[] settings)
    {
        // Passing the folder of an earlier server lets a second server start over the files the
        // first one left.
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("cyvetor").FullName;
        _settings = new() { ["DataDir"] = DataDir, ["AdminPassword"] = AdminPassword, ["KeyStorage:Key"] = Key, ["KeyStorage:Iv"] = Iv };
        foreach (var (name, value) in settings)
            _settings[name] = value;
    }

    public string DataDir { get; }

    /// <summary>
    /// Filled by CapturingLoggerProvider with every formatted message at every level; a concurrent
    /// queue because requests may log on other threads.
    /// </summary>
    public ConcurrentQueue<string> Log { get; } = new();

    /// <summary>
    /// fileName may hold subfolders such as "settings/User-2.json"; their directories are created
    /// first, and an existing file is overwritten.
    /// </summary>
    public void WriteData(string fileName, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(DataDir, fileName))!);
        File.WriteAllText(Path.Combine(DataDir, fileName), json);
    }

    public string ReadData(string fileName) => File.ReadAllText(Path.Combine(DataDir, fileName));

    /// <summary>
    /// A null username sends requests without an Authorization header, which the tests use to check
    /// the 401 answer. Otherwise the header is Basic auth over the UTF-8 bytes of
    /// "username:password".
    /// </summary>
    public HttpClient Client(string? username = "admin", string password = AdminPassword)
    {
        HttpClient client = CreateClient();
        if (username is not null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        return client;
    }

    /// <summary>
    /// Adds a CyveTor user who is not the admin, with the given password.
    /// </summary>
    public ServerUser AddUser(string username, string password = "user-secret")
    {
        var users = Services.GetRequiredService<IUserDatabase>();
        string hash = Services.GetRequiredService<PasswordHasher>().HashPassword(password);
        // The username is lowercased into UserKey, and the password is hashed with the program's
        // own PasswordHasher so it can be checked at login. The call blocks on .Result, and the
        // returned user carries the id the database gave it.
        return users.AddAsync(new ServerUser { UserType = "CyveTor", UserKey = username.ToLowerInvariant(), Username = username, Password = hash }, default).Result;
    }

    /// <summary>
    /// A lifetime scope of the program's container with the user's context in place.
    /// </summary>
    public UserScope Scope(ServerUser? user = null)
    {
        // Each call opens a fresh child scope, so services scoped to it are not shared between
        // scopes. With no user given, the database's AdminUser is used.
        var lifetimeScope = Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();
        user ??= lifetimeScope.Resolve<IUserDatabase>().AdminUser;
        // The context carries the user, a token for that user and the user's own settings scope,
        // so resolved services act as that user until UserScope is disposed.
        var context = lifetimeScope.Resolve<IUserContextScopeFactory>().Create(new UserContext(user, AuthorizationToken.For(user), SettingsScopes.User(user.UserId)));
        return new UserScope(lifetimeScope, context);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (name, value) in _settings)
            builder.UseSetting(name, value);
        // Added next to the program's own providers, so all of its logging also reaches Log.
        builder.ConfigureLogging(logging => logging.AddProvider(new CapturingLoggerProvider(Log)));
    }

    /// <summary>
    /// Returned by Scope; disposing it ends both the user context and the lifetime scope.
    /// </summary>
    public sealed class UserScope(ILifetimeScope lifetimeScope, IDisposable context) : IDisposable
    {
        public T Resolve<T>() where T : notnull => lifetimeScope.Resolve<T>();

        public void Dispose()
        {
            // The context is disposed first, while the lifetime scope it was created from is still
            // alive.
            context.Dispose();
            lifetimeScope.Dispose();
        }
    }

    /// <summary>
    /// One instance is both the provider and the logger for every category. The category and level
    /// are dropped and only the formatted text is queued. Scopes are not supported, so BeginScope
    /// returns null.
    /// </summary>
    private sealed class CapturingLoggerProvider(ConcurrentQueue<string> log) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => log.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
