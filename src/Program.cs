/*
 * Starts the web server. An Autofac container is built with the application's services first, and
 * the ASP.NET Core host then runs in a child lifetime scope of that container. After the host is
 * built, the shared logger factory is pointed at the host's factory. The AES key and IV for
 * XmlAesCipher are then read from configuration as hex, and startup fails if either is missing.
 * Requests pass through authentication, the UI, authorization and the controllers, in that order.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.AppInsights;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Server.LeaveOfAbsence.Assignments;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;

var builder = WebApplication.CreateBuilder(args);

// The application's container comes first: the key storage takes it, and the web host runs in a
// child scope of it.
var containerBuilder = new ContainerBuilder();
// Registered as an instance, so UserDatabase and other services read the same configuration as the
// host builder, including AdminPassword.
containerBuilder.RegisterInstance<IConfiguration>(builder.Configuration);
// The lambda reads LoggerFactory.Instance each time it is resolved. Services resolved after
// Instance is reassigned below therefore get the host's factory.
containerBuilder.Register(_ => Oblatix.CyveTor.Server.Logging.LoggerFactory.Instance).As<ILoggerFactory>();
containerBuilder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
containerBuilder.RegisterType<GlobalAppSettings>().SingleInstance();
// One snapshot per lifetime scope: it is taken at the first resolve in a scope and reused for the
// rest of that scope, while GlobalAppSettings itself is shared.
containerBuilder.Register(context => context.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>().InstancePerLifetimeScope();
// One instance serves all three interfaces, so a user context set through one of them is seen
// through the others.
containerBuilder.RegisterType<UserContextAccessor>().As<IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor>().SingleInstance();
// A single instance, so every request shares the same store and the same UserLock.
containerBuilder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
// AsSelf and ISettingsUpdater come from one registration, so both give the same instance.
// Resolving all ISettingsUpdater services returns this one and the tag combination database.
containerBuilder.RegisterType<AnnualLeaveDatabase>().AsSelf().As<ISettingsUpdater>().SingleInstance();
containerBuilder.RegisterType<TagCombinationListDatabase>().AsSelf().As<ISettingsUpdater>().SingleInstance();
containerBuilder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
containerBuilder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
containerBuilder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
containerBuilder.RegisterTypes(
    typeof(PasswordHasher), typeof(TokenGenerator), typeof(ServerRoleDatabase), typeof(TeamDatabase), typeof(LeaveService),
    typeof(LeaveTypeDatabase), typeof(LeaveSettingsDatabase), typeof(AnnualLeaveReader), typeof(AssignmentUpdaterFactory),
    typeof(NotificationService), typeof(ScreenshotsDiagnosticsService), typeof(ServerTagTimelineService), typeof(TagImportService),
    typeof(TimelineLockService), typeof(LicenseDetailsSource), typeof(LicenseResolver), typeof(LicenseWriter)).SingleInstance();
// Autofac looks only at public constructors by default, so the non-public ones are searched
// explicitly here.
containerBuilder.RegisterType<ProductivityLicense>().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)).SingleInstance();
// Registered per lifetime scope, so each scope gets its own UserService while the databases it
// uses are shared.
containerBuilder.RegisterType<UserService>().AsSelf().As<IUserService>().InstancePerLifetimeScope();
containerBuilder.RegisterTypes(typeof(VisibleUsersChecker), typeof(TeamMembersChecker)).InstancePerLifetimeScope();
// Registers every type in this assembly that closes IRequestHandler<,>, with one instance per
// scope.
containerBuilder.RegisterAssemblyTypes(typeof(Program).Assembly).AsClosedTypesOf(typeof(IRequestHandler<,>)).InstancePerLifetimeScope();
containerBuilder.RegisterModule<MyTimelinesModule>();
containerBuilder.RegisterModule<CyveTorAuthenticationModule>();
containerBuilder.RegisterActiveDirectory();
// Built here, before the host, because the key storage set up below takes the container itself.
var container = containerBuilder.Build();

// Each host scope begins as a child of the container, so the container's registrations are visible
// to the host's services.
builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container.BeginLifetimeScope));
builder.Services.AddControllers().AddNewtonsoftJson();
// Basic is the default scheme, so it authenticates requests without being named.
builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.ConfigureKeyStorage(container);
// Sampling is configured by ConfigureAppInsights alone, so the SDK's adaptive sampling is off.
builder.Services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
// When there is no AppInsights:Sampling section, the settings keep their defaults, and the tests
// expect no sampling in that case.
builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsights:Sampling"));

var app = builder.Build();
// The host's logger factory exists only after Build. From here on, the lambda registered above
// hands it out.
Oblatix.CyveTor.Server.Logging.LoggerFactory.Instance = app.Services.GetRequiredService<ILoggerFactory>();
// ToBytes(null) returns null, so a missing setting reaches the throw and the app stops before it
// serves anything. Text that is not hex throws ArgumentException instead.
XmlAesCipher.SetKey(HexStringConverter.ToBytes(app.Configuration["KeyStorage:Key"]) ?? throw new InvalidOperationException("The setting KeyStorage:Key is missing."));
XmlAesCipher.SetIv(HexStringConverter.ToBytes(app.Configuration["KeyStorage:Iv"]) ?? throw new InvalidOperationException("The setting KeyStorage:Iv is missing."));

app.ConfigureAppInsights();
// Authentication runs before authorization so the user is known when access is checked. UseUi sits
// between the two.
app.UseAuthentication();
app.UseUi();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program;
