/*
 * Keeps the server's user records in step with Windows accounts and creates, merges, renames and
 * deletes users. A directory sync walks accounts from the configured domain, or from the local
 * machine when no domain is set. Each account goes through GetOrCreateUserAsync and then
 * MergeManualUserIfNeededAsync. The rename pass prefixes clashing usernames with their domain.
 * Creating a user seeds shared leave and productivity defaults when the new id directly follows
 * the admin's; otherwise it notifies every registered ISettingsUpdater. Deleting, syncing and
 * renaming each hold the timeline-changes global lock for their whole run.
 */
using Oblatix.EncodingUtils.Extensions;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.Assignments;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        LeaveSettingsDatabase leaveSettingsDatabase
    ) : IUserService
    {
        /// <summary>
        /// Resolved once when the service is constructed, so a missing LicenseResolver registration
        /// makes construction itself throw.
        /// </summary>
        private readonly LicenseResolver _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();

        private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

        /// <summary>
        /// Each field holds the same injected instance as its primary-constructor parameter, and
        /// methods below use the field and the parameter interchangeably.
        /// </summary>
        private readonly IUserDatabase _userDatabase = userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase = teamDatabase;
        private readonly LeaveService _leaveService = leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
        private readonly ITimelineService _timelineService = timelineService;
        private readonly PasswordHasher _passwordHasher = passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
        private readonly ILogger<UserService> _logger = logger;
        private readonly TokenGenerator _tokenGenerator = tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
        private readonly NotificationService _notificationService = notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;

        /// <summary>
        /// Fixed at true for this server implementation, whatever the caller or user.
        /// </summary>
        public bool CanEditUsers => true;

        /// <summary>
        /// The global timeline lock is taken before the user's keyed lock, and both are released in
        /// reverse order when the method exits. The user is only flagged as deleted, not removed.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using AsyncGlobalLock globalLock = await AsyncGlobalLock.LockForTimelineChanges(nameof(DeleteAsync), cancellationToken);
            using AsyncLockWithKey.ReleaseToken _ = await userDatabase.UserLock.LockAsync(userId, cancellationToken);

            logger.LogWarning("Deleting user {userId}.", userId);

            // An unknown id leaves the database untouched, but the time recalculation below still
            // runs.
            await MarkUserAsDeletedAsync(userId, cancellationToken);

            // Untracked and categorised time is recalculated while both locks are held, so other
            // timeline changes wait for it to finish.
            await userDatabase.UpdateUntrackedAndCategoryizedTimeAsync(cancellationToken);

            logger.LogWarning("User {userId} was deleted.", userId);
        }

        /// <summary>
        /// The platform attribute makes the analyzer warn about calls from code not guarded for
        /// Windows, since both account sources here are Windows-only.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using AsyncGlobalLock globalLock = await AsyncGlobalLock.LockForTimelineChanges(nameof(UpdateNamesFromActiveDirectoryAsync), cancellationToken);
            ISingleAccountDataSource dataSource;
            // A null date asks the finder for every account, not just those changed since a
            // watermark.
            DateTime? sinceDate = null;

            // Only a configured domain gives a sync watermark; the local-machine branch always
            // leaves sinceDate null.
            if (string.IsNullOrWhiteSpace(globalAppSettings.DirectoryServiceDomain) == false)
            {
                dataSource = new ActiveDirectoryDomainAccountDataSource();
                DateTime? timestamp = await serverRoleDatabase.GetBeganSyncDateAsync(cancellationToken);

                if (timestamp.HasValue)
                {
                    // The stored watermark is treated as UTC and converted to server local time
                    // for the search. For example, 08:00 UTC becomes 10:00 on a UTC+2 server.
                    DateTime sinceDateUtc = timestamp.Value;

                    sinceDate = sinceDateUtc.ToLocalTime();
                    logger.LogDebug("Requested LDAP watermark (UTC): {dateUtc}. Requested LDAP watermark (local): {date}.", sinceDateUtc, sinceDate.Value);
                }
                else
                {
                    logger.LogDebug("Requested LDAP watermark: None");
                }
            }
            else
            {
                dataSource = new LocalMachineAccountDataSource();
            }

            // The finder gets its own logger category rather than this service's logger.
            ILogger searcherLogger = Logging.LoggerFactory.Instance.CreateLogger(typeof(MultipleAccountFinder));
            // Disposed when the method returns, after the whole enumeration finishes.
            using var multipleAccountFinder = new MultipleAccountFinder(dataSource, searcherLogger);

            foreach (IDataSourceAccount sourceUser in multipleAccountFinder.SearchForMultipleAccounts(sinceDate))
            {
                string? adName = sourceUser.Name;
                string? adEmail = sourceUser.Email;

                logger.LogDebug("Found user '{adName}', '{adEmail}' from {source}", adName, adEmail, sourceUser.Source);

                // Skip empty usernames
                if (string.IsNullOrWhiteSpace(adName))
                    continue;

                // Everyone on the domain gets a private timeline
                bool isPrivate = sourceUser.Source is DataSourceType.ActiveDirectory;


                try
                {
                    // The full source carries the SID, domain and privacy flag. The merge step
                    // below is handed only the name and e-mail.
                    await GetOrCreateUserAsync(
                        new UserSource(adName, email: adEmail, sid: sourceUser.Sid, new DataSource(sourceUser.Source, sourceUser.Domain), isPrivate),
                        cancellationToken
                    );
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "Failed to get or create user '{userName}' from the data source.", adName);
                    // When creation fails, the merge step is skipped for that account and the loop
                    // moves on to the next one. A cancellation ends the sync.
                    continue;
                }

                // User with the same Windows NT username might've existed as a manually-created user.
                // Merge the two into a single one.
                await MergeManualUserIfNeededAsync(userSource: new UserSource(adName, email: adEmail), cancellationToken);
            }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            // The same global lock as sync and delete, so a rename pass cannot interleave with
            // either.
            using var globalLock = await AsyncGlobalLock.LockForTimelineChanges(nameof(RenameDuplicateUsernamesAsync), cancellationToken);
            logger.LogDebug("Renaming duplicate user names.");

            /*
             * After syncing users from active directory, user names do not necessarily have to be unique anymore.
             * We sync users by SID, but user names (Active directory Display names) may no longer be unique.
             * We need to detect if user renames are needed.
             * */

            var getNamesFromDirectory = new ActiveDirectoryDomainAccountDataSource();
            using var multipleAccountFinder = new MultipleAccountFinder(getNamesFromDirectory, logger);
            // Only client users are checked, but each one is compared against all users, clients
            // or not.
            IEnumerable<ServerUser> clients = await userDatabase.GetAllClientsAsync(cancellationToken);

            bool anyChanges = false;
            foreach (var serverUser in clients)
            {
                // Without a SID the directory lookup is impossible, so such users are never
                // renamed here.
                if (serverUser.Sid is null)
                    continue;

                IDataSourceAccount? adName = multipleAccountFinder.GetAccountDetailsFromSid(serverUser.Sid);

                // A SID the directory no longer resolves, or one with no name, is skipped.
                if (adName?.Name is null)
                    continue;

                string? userName = adName.Name;
                // All users are reloaded for each client, and the match is case-insensitive and
                // excludes the client itself. For example, AD name "jsmith" matches a stored
                // "JSmith". Only the first clash is handled per client.
                ServerUser? sameNamedUser = (await userDatabase.GetAllUsersAsync(cancellationToken))
                    .FirstOrDefault(user => user.UserId != serverUser.UserId && string.Equals(user.Username, userName, StringComparison.OrdinalIgnoreCase));

                // Nothing to rename - no other user has the name
                if (sameNamedUser is null)
                    continue;

                // Rename both if there multiple matches.
                if (serverUser.IsClient && (serverUser.WindowsDomain == adName.Domain) && (serverUser.WindowsDomain == sameNamedUser.WindowsDomain))
                {
                    // Both users share the AD account's domain, so both become DOMAIN\name to keep
                    // them apart.
                    await RenameUsersAsync(
                        usersToRename: [(serverUser, true), (sameNamedUser, true)],
                        cancellationToken
                    );
                    anyChanges |= true;
                    continue;
                }

                /*
                Cases:
                    1. An AD username AND a manual user with the same name (@Work on agent/manager) => merge into the AD user.
                    2. An AD username AND a manual user with the same name (imported on server) => rename the AD user
                    3. Two AD users from multitenancy have the same "Username", but the domain is different => rename both ('rename early, rename often')
                */
                var renamedUsers = new List<(ServerUser serverUser, bool ShouldRename)>(2);

                // True when the two users sit in different domains.
                bool userMatchesOnlyOnName = serverUser.WindowsDomain != sameNamedUser.WindowsDomain;
                // A client clashing with a user from another domain takes the prefix itself and
                // the other keeps its name. In every other case the other user is renamed and the
                // client is left alone.
                if (serverUser.IsClient && userMatchesOnlyOnName)
                {
                    renamedUsers.Add((serverUser, true));
                    renamedUsers.Add((sameNamedUser, false));
                }
                else
                {
                    renamedUsers.Add((serverUser, false));
                    renamedUsers.Add((sameNamedUser, true));
                }

                await RenameUsersAsync(renamedUsers, cancellationToken);

                anyChanges |= true;
            }

            // Multitenancy settings are saved only when at least one rename happened in this pass.
            if (anyChanges)
                await multitenancySettings.SaveAsync();
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
        {
            TeamsDefinition teamsDefinition = await teamDatabase.GetTeamsDefinitionAsync(cancellationToken);
            // The passphrase is encrypted before it reaches the record; a missing passphrase stays
            // null.
            string? encryptedPassphrase = cyveTorUser.EncryptionPassphrase is null
                ? null
                : PassphraseEncryption.Encrypt(cyveTorUser.EncryptionPassphrase);

            // Data-source users are rejected before the general IUserSource arm can match them.
            // Accepted users get the current UTC time as watermark and the current teams
            // definition.
            ServerUser newUser = cyveTorUser switch
            {
                DataSourceUserSource dataSourceClientUserSource => throw new NotSupportedException("Creating client users is not supported on the server."),
                IUserSource serverAdminSource => ServerUser.Create(serverAdminSource, encryptedPassphrase)
                    .WithWatermark(DateTime.UtcNow)
                    .WithTeams(teamsDefinition),
                _ => throw new Exception($"Server can only create one of: {string.Join(", ", nameof(IWindowsUserSource), nameof(IUserSource))}"),
            };

            logger.LogDebug("Adding new user '{user}' to database.", newUser.Name);
            // The returned record carries the id assigned by the database, which the checks below
            // rely on.
            newUser = await userDatabase.AddAsync(newUser, cancellationToken);
            // Ids are compared by arithmetic. For example, with admin id 1 only a new user with id
            // 2 counts as the first, and only that user triggers the default seeding.
            bool createdForFirstTime = newUser.UserId == userDatabase.AdminUser.UserId + 1;

            if (createdForFirstTime)
            {
                // Leave types are seeded before productivity settings. These defaults are applied
                // only on this first-user path.
                await AddDefaultLeaveSettingsAsync();
                await AddDefaultProductivitySettingsAsync();
            }
            else
            {
                // For every later user, each registered updater extends existing settings to the
                // new id; with none registered the loop does nothing.
                var settingsUpdaters = await GetAllSettingsUpdatersAsync(cancellationToken);
                foreach (ISettingsUpdater settingsUpdater in settingsUpdaters)
                {
                    await settingsUpdater.OnUserCreatedAsync(newUser.UserId);
                }
            }

            // A single save commits the user together with whatever the settings steps left
            // pending.
            await userDatabase.SaveChangesAsync(cancellationToken);

            return newUser;

            // Need to have default leave types for users to use.
            async Task AddDefaultLeaveSettingsAsync()
            {
                // Only the leave types this call adds are returned and configured for the new
                // user.
                IEnumerable<LeaveType> addedLeaveTypes = await leaveTypeDatabase.AddTestDataAsync(cancellationToken);

                foreach (LeaveType leaveType in addedLeaveTypes)
                {
                    // OtherLeave is the one type marked as the user's default; every other added
                    // type, annual leave included, is not.
                    var (leaveTypeId, isDefaultLeaveType) = leaveType.Id switch
                    {
                        LeaveTypeId.OtherLeave => (LeaveTypeId.OtherLeave, isDefault: true),
                        LeaveTypeId.AnnualLeave => (LeaveTypeId.AnnualLeave, isDefault: false),
                        _ => (leaveType.Id, isDefault: false),
                    };

                    UserLeaveTypeSettingsService userLeaveTypeSettingsService = new UserLeaveTypeSettingsService(leaveSettingsDatabase);
                    // Each added type's own default settings are applied to the new user under its
                    // id.
                    await userLeaveTypeSettingsService.UpdateAsync(leaveType.DefaultSettings, leaveTypeId, isDefaultLeaveType, newUser.UserId, cancellationToken);
                }
            }

            // Need to have default tag combination lists and assignment rules for users to use.
            async Task AddDefaultProductivitySettingsAsync()
            {
                // Applied in array order, each for the new user. The productivity license is
                // resolved at this point, so a missing registration throws here.
                var applyDefaultSettingsServices = new IApplyDefaultSettingsService[]
                {
                    new AssignmentRuleService(userDatabase, timelineService, serviceProvider.GetRequiredService<ProductivityLicense>(), userContextScopeFactory),
                    tagCombinationListDatabase,
                    annualLeaveDatabase
                };

                foreach (IApplyDefaultSettingsService applyDefaultSettingsService in applyDefaultSettingsServices)
                {
                    await applyDefaultSettingsService.ApplyDefaultSettings(newUser.UserId, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Answers CanReadServerUser from the current user being the admin account.
        /// </summary>
        public Task<bool> CheckAllowedOperationsAsync(int userId, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken) =>
            Task.FromResult(serverUserOperation == ServerUserOperation.CanReadServerUser && currentUserId == _userDatabase.AdminUser.UserId);

        private async Task MarkUserAsDeletedAsync(int userId, CancellationToken cancellationToken)
        {
            // SingleOrDefault throws if the id query ever returns more than one record.
            ServerUser? user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken)).SingleOrDefault();
            if (user is not null)
                await _userDatabase.SaveAsync(user.Delete(), cancellationToken);
        }

        /// <summary>
        /// A user made by hand whose name is a Windows user's name is merged into the Windows user:
        /// the Windows user takes its e-mail and teams where it has none, and the manual user is
        /// marked deleted.
        /// </summary>
        private async Task MergeManualUserIfNeededAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            // All users are loaded once, and both lookups below run over the same snapshot.
            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken);
            // The manual user is matched by the source's type and key; more than one match makes
            // SingleOrDefault throw.
            ServerUser? manualUser = users.SingleOrDefault(user => user.UserType == userSource.UserType && user.UserKey == userSource.UserKey);
            // The Windows user is the first one whose username matches case-insensitively.
            ServerUser? windowsUser = users.FirstOrDefault(user => user.UserType == "Windows" && string.Equals(user.Username, userSource.Username, StringComparison.OrdinalIgnoreCase));
            // Nothing is merged unless both users exist and are distinct records.
            if (manualUser is null || windowsUser is null || manualUser.UserId == windowsUser.UserId)
                return;

            logger.LogInformation("Merging user {manualUserId} into Windows user {userId}.", manualUser.UserId, windowsUser.UserId);
            // The Windows user's own e-mail and primary team win when present. Teams are united
            // without duplicates: Windows [1,2] and manual [2,3] give [1,2,3].
            await _userDatabase.SaveAsync(windowsUser with
            {
                Email = windowsUser.Email ?? manualUser.Email,
                TeamIds = windowsUser.TeamIds.Union(manualUser.TeamIds).ToArray(),
                PrimaryTeamId = windowsUser.PrimaryTeamId ?? manualUser.PrimaryTeamId
            }, cancellationToken);
            await MarkUserAsDeletedAsync(manualUser.UserId, cancellationToken);
        }

        /// <summary>
        /// Each user to rename gets its domain before its name: DOMAIN\name.
        /// </summary>
        private async Task RenameUsersAsync(IEnumerable<(ServerUser serverUser, bool ShouldRename)> usersToRename, CancellationToken cancellationToken)
        {
            // Entries flagged false are passed in only to show the pairing and are never saved.
            foreach (var (serverUser, _) in usersToRename.Where(user => user.ShouldRename))
            {
                // For example, domain "CORP" and username "jdoe" give "CORP\jdoe". A null domain
                // gives "\jdoe", because null interpolates as empty.
                string newName = $@"{serverUser.WindowsDomain}\{serverUser.Username}";
                // Only the username changes; display name and user key are carried over unchanged.
                await _userDatabase.SaveAsync(serverUser.Update(newName, serverUser.DisplayName, serverUser.UserKey), cancellationToken);
                // The old name comes from the in-memory record, which the update did not modify.
                logger.LogInformation("User {userId} renamed from {oldName} to {newName}.", serverUser.UserId, serverUser.Username, newName);
            }
        }

        /// <summary>
        /// Every registered ISettingsUpdater is returned in an already completed task; with no
        /// registrations the sequence is empty.
        /// </summary>
        private Task<IEnumerable<ISettingsUpdater>> GetAllSettingsUpdatersAsync(CancellationToken cancellationToken) =>
            Task.FromResult(serviceProvider.GetServices<ISettingsUpdater>());
    }
}
