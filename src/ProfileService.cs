/*
 * Runs the background side of game profiles: it connects to the foreground UI over a named pipe,
 * listens for profile, macro, device, network and login events, and keeps local profiles, cloud
 * sync and the active profile in step. Initial registers the handlers at once and returns, then a
 * fire-and-forget task migrates older profiles, starts a background sync and starts app tracking.
 * Once logged in, and with no persistent profile set, each foreground-app change picks the profile
 * whose app list names that app, or else the desktop profile. Deletions and macro edits are
 * recorded with Unix-second timestamps and pushed through the shared _profileSync when online.
 * Foreground runs share _tsk and _tokenSource, and each new change cancels the run before it.
 */
namespace IXVEVO.Omen.Features.Services.Profiles.Background
{
    using IXVEVO.Omen.Core.Model.Device.IPC;
    using IXVEVO.Omen.Core.UI.Common.Interfaces;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Core.Common.Extensions;
    using IXVEVO.Omen.Core.Common;
    using IXVEVO.Omen.Features.Services.Games.Common.GameTracking;
    using IXVEVO.Omen.Features.Services.Profiles.Common;
    using IXVEVO.Omen.Features.Services.Profiles.Common.CloudProfiles.ProfileDatabase;
    using IXVEVO.Omen.Features.Services.Profiles.Common.CloudService;
    using IXVEVO.Omen.Features.Services.Profiles.Common.GameProfile;
    using IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService;
    using IXVEVO.Omen.Features.Services.Profiles.Common.Storage;
    using IXVEVO.Omen.Features.Services.Profiles.Common.Uwp;
    using IXVEVO.UnifiedLogin.Storage;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System;
    using System.IO;
    using Hp.Omen.SDKs.OmenProfilesBackend.Utilities;

    public class ProfileService
    {
        /// <summary>
        /// These two names form the exclusion list in HandleForegroundChanged, matched as
        /// substrings of the foreground full path; the first is also the friendly name of the app
        /// Initial registers for tracking.
        /// </summary>
        private static readonly string _occProcessName = Constants.FOREGROUND_APP_EXE_NAME;
        private static readonly string _olsProcessName = Constants.OLS_APP_EXE_NAME;
        /// <summary>
        /// The latest foreground-handling run; HandleForegroundChanged reads it to decide whether
        /// the previous run must be cancelled.
        /// </summary>
        private Task _tsk;
        /// <summary>
        /// Guards the check-cancel-replace step on _tokenSource, so two foreground events cannot
        /// both cancel the same source or interleave their replacement.
        /// </summary>
        private readonly object _fgAppHandlerLocker = new object();
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Null until the background task in Initial creates it, which happens only when game
        /// profiles are enabled; on logout it is replaced with a new instance.
        /// </summary>
        private IProfileSync _profileSync;
        /// <summary>
        /// Registry key whose absence means there are no profiles to migrate;
        /// IsMigrationNeedForUser checks it first.
        /// </summary>
        internal static readonly string _omenProfileRoot = "OmenProfile";
        private static readonly string _migrationFlag = "IsProfileMigrated2";
        /// <summary>
        /// Both user lists are plain strings of "id, " entries, searched with Contains.
        /// </summary>
        internal static readonly string _headsetProfileMigratedForUsers = "HeadsetProfileMergedForUsers";
        internal static readonly string _profileMigratedForUsers = "ProfileMigratedForUsers2";
        /// <summary>
        /// Loop counter for the login retry loop; setting it to _retryAttempts ends the loop after
        /// a success.
        /// </summary>
        private int _retryHandleLoginStateChanged = 0;

        /// <summary>
        /// With the counter starting at 0, the login loop makes at most three passes before giving
        /// up on repeated exceptions.
        /// </summary>
        private readonly int _retryAttempts = 3;

        /// <summary>
        /// Registers every handler on the calling thread and returns true at once; the migration,
        /// sync and tracking setup runs afterwards on the thread pool, so callers cannot tell
        /// whether that part succeeded.
        /// </summary>
        public bool Initial()
        {
            this.LogInfo("Profile BG Initial");
            // The first name identifies this background side and the second the foreground UI pipe
            // it talks to.
            ProfileManager.InitializePipe("IXVEVO.Omen.Features.Services.Profiles.Background", "IXVEVO.Omen.Background.ProfileFg");
            ProfileManager.Instance.InitializeActiveProfileHelper();
            ProfileManager.Instance.ListenCommand();
            ProfileManager.Instance.SubscribeProfileSyncEventFromBg(OnProfileSync);
            ProfileManager.Instance.SubscribeProfileChangedFromPipeCommand(OnProfileChangedFromUi);
            ProfileManager.Instance.SubscribeProfileDeletedEvent(OnProfileDeleted);
            ProfileManager.Instance.SubscribeSubkeyDeletedEvent(OnSubkeyDeleted);
            ProfileManager.Instance.SubscribeValueDeletedEvent(OnValueDeleted);
            ProfileManager.Instance.SubscribeMacroChangedEvent(OnMacroChanged);
            ProfileManager.Instance.SubscribeMacroDeletedEvent(OnMacroDeleted);
            OmenHwndSourceHook.Instance.RegisterDeviceChangeEvent(DeviceChangeEventHandler);
            // Removing before adding keeps a second call to Initial on this instance from
            // attaching the network handler twice.
            Networking.NetworkStateChanged -= Networking_NetworkStateChanged;
            Networking.NetworkStateChanged += Networking_NetworkStateChanged;
            // A change to the stored device id is treated as a login or logout;
            // HandleLoginStatusChanged reads the new value to tell which.
            DeviceIdPublisherStorage.Instance.RegisterContentChangedEvent(HandleLoginStatusChanged);

            // The task is discarded, so Initial never waits for it and its exceptions surface only
            // through the catch below.
            _ = Task
                 .Run(async () =>
                 {
                     try
                     {
                         // When this toggle is off, no migration, sync or tracking is started and
                         // _profileSync stays null.
                         if (FeatureToggle.Instance.ShouldEnableGameProfiles())
                         {
                             this.LogInfo("Profile BG Task Started");

                             // Backend errors are forwarded to this service's log; backend info
                             // messages are dropped by the empty handler on the next line.
                             Hp.Omen.SDKs.OmenProfilesBackend.Utilities.LoggingUtility.LogErrorEvent += (o, s) => this.LogError(s);
                             Hp.Omen.SDKs.OmenProfilesBackend.Utilities.LoggingUtility.LogInfoEvent += (o, s) => { /* do not log info to Ols*/ };
                             var registryStorage = new Core.Common.Storage.RegistryStorage("SOFTWARE\\IXVEVO\\OMEN Ally");
                             var authProvider = new OCCAuthProvider();
                             var occRegistry = new OmenCommandCenterRegistry();

                             CoreUtilitiesLogger.LogInfo("MigrateUserProfilesIfNeed Default profile ID");
                             // Passing the default profile id as both user ids migrates the
                             // profiles that belong to no signed-in user.
                             this.MigrateUserProfilesIfNeed(registryStorage, Profile.DefaultProfileId, Profile.DefaultProfileId, occRegistry);

                             // Runs only when a signed-in user id is already stored.
                             if (!String.IsNullOrEmpty(authProvider.UserId))
                             {
                                 CoreUtilitiesLogger.LogInfo("Migrating the user Id");
                                 string hpidUserID = null;
                                 string horizonUserID = null;
                                 // Both ids are filled by reference; if either stays null or
                                 // empty, the migration call below returns early with "nothing to
                                 // migrate".
                                 HttpRequestHelper.IdentifyHpidUserId(authProvider.GetToken(), ref hpidUserID, ref horizonUserID);
                                 this.MigrateUserProfilesIfNeed(registryStorage, hpidUserID, horizonUserID, occRegistry);
                                 // Runs after the migration call with the same horizon id; because
                                 // a needed migration also adds that id to the headset list, the
                                 // merge here is then skipped.
                                 this.MergeHeadSetProfileDuplicatesForUserIfNeeded(horizonUserID, occRegistry);
                             }

                             // The sync object must exist before tracking and login handling
                             // start, since their paths call into it.
                             _profileSync = new ProfileSync();
                             // The first background sync is not awaited, so app tracking starts
                             // while it is still running.
                             _ = Task.Run(async () => await _profileSync?.SyncProfiles(ProfileSyncTrigger.Background));

                             var occApp = new Features.Services.Games.Common.GameList.App()
                             {
                                 FriendlyName = _occProcessName,
                             };
                             // The app must be added before StartTracking so it is part of the
                             // tracked set.
                             AppTrackingManager.Instance.AddAppForTracking(occApp);
                             await AppTrackingManager.Instance.StartTracking();

                             // Subscribed before the login check, so persistent-profile changes
                             // are handled from this point on.
                             ProfileManager.Instance.SubscribePersistentProfileChanged(HandlePersistentProfileUpdated);
                             // When logged out here, foreground switching stays off until a later
                             // login or persistent-profile event turns it on.
                             if (LoginStatusPublisherStorage.Instance.GetLoginStatus())
                             {
                                 this.LogInfo("Initial login status: True");
                                 this.HandleSubscribeAppTracking();
                             }
                             else
                             {
                                 this.LogInfo("Initial login status: False");
                             }

                             this.LogInfo("Profile BG Task Started Done");
                         }
                     }
                     catch (Exception ex)
                     {
                         // Only the message is logged; any step after the failing one in this task
                         // is skipped.
                         this.LogError(ex.Message);
                     }
                 });

            this.LogInfo("Profile BG Initial Done");

            return true;
        }

        /// <summary>
        /// Returns without work when either id is empty. It migrates when IsMigrationNeedForUser
        /// says so and then appends the HPID id to the migrated-user list. Any exception is logged
        /// at info level and swallowed, so callers never see a failed migration.
        /// </summary>
        internal virtual void MigrateUserProfilesIfNeed(Core.Common.Storage.IStorage registryStorage, string hpIDUserID, string horizonUserID, IOmenCommandCenterRegistry omenCommandCenterRegistry)
        {
            try
            {
                this.LogInfo("Migrating Profile for user HPID: " + hpIDUserID + " horizonID: " + horizonUserID);

                if (string.IsNullOrEmpty(hpIDUserID) || string.IsNullOrEmpty(horizonUserID))
                {
                    this.LogInfo("nothing to migrate");
                    return;
                }

                // Besides deciding, this check records the horizon id as headset-merged whenever
                // it returns true.
                if (this.IsMigrationNeedForUser(omenCommandCenterRegistry, registryStorage, hpIDUserID, horizonUserID))
                {
                    this.MigrateUsingBackend(hpIDUserID, horizonUserID);
                    // The user is appended when the list value could be read; a missing list reads
                    // as empty, so the first migrated user creates it. Entries are kept as "id, ".
                    if (omenCommandCenterRegistry.TryGetValueFromSettings<string>(_profileMigratedForUsers, out string migratedUsers))
                    {
                        this.LogInfo("Migration should be complete, setting flag in registry");
                        // For example, a stored "" becomes "U1, ", and "U1, " becomes "U1, U2, "
                        // after the next user.
                        migratedUsers = migratedUsers + hpIDUserID + ", ";
                        omenCommandCenterRegistry.TrySetValueToSettings<string>(_profileMigratedForUsers, migratedUsers);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogInfo("Failed migrate user profile EX: " + ex.Message);
                return;
            }
        }
        /// <summary>
        /// Merges duplicate headset profiles once per horizon id: an empty id returns at once, and
        /// otherwise the merge runs only when the id is not yet in the headset list.
        /// </summary>
        internal virtual void MergeHeadSetProfileDuplicatesForUserIfNeeded(string horizonUserID, IOmenCommandCenterRegistry omenCommandCenterRegistry)
        {
            try
            {
                this.LogInfo("Migrating accHeadSet for user horizonID: " + horizonUserID);

                if (string.IsNullOrEmpty(horizonUserID))
                {
                    return;
                }

                if (this.IsHeadSetMigrationNeededForUser(omenCommandCenterRegistry, horizonUserID))
                {
                    this.MergeHeadSetUsingBackend(horizonUserID);
                    // Recorded only after the merge returns; if the merge throws, the id is not
                    // added and a later call tries again.
                    this.SetHeadsetProfileMergedFlagForUser(omenCommandCenterRegistry, horizonUserID);
                }
            }
            catch (Exception ex)
            {
                this.LogInfo("Failed to migrate user headset in profile EX: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// These overridable members keep the backend calls in one place, so the decision logic
        /// above can run without them.
        /// </summary>
        internal virtual void MigrateUsingBackend(string hpIDUserID, string horizonUserID) { this.LogInfo("MigrateUsingBackend"); ProfilesUtilities.MigrateSingleUserProfilesToProfilesBackend(hpIDUserID, horizonUserID); }

        internal virtual void MergeHeadSetUsingBackend(string horizonUserID) { this.LogInfo("MergeHeadSetUsingBackend"); ProfilesUtilities.MigrateCaseAccHeadsetIntoCaseAccHeadSet(horizonUserID, ProfileFactory.CreateProfileProvider()); }

        /// <summary>
        /// Returns false when the profile root key is missing, and also when the migration flag
        /// reads 0 and the HPID id is already listed; every other case returns true. For example,
        /// with the flag at 0 and the list "A, B, ", id "B" gives false and id "C" gives true. A
        /// flag read as 1 skips the list check and gives true.
        /// </summary>
        internal virtual bool IsMigrationNeedForUser(IOmenCommandCenterRegistry omenCommandCenterRegistry, Core.Common.Storage.IStorage registryStorage, string hpIDUserID, string horizonUserID)
        {
            this.LogInfo("IsMigrationNeedForUser");

            // With no profile root there is nothing to migrate, so the flag is set to 1 at once;
            // its write result is discarded.
            if (!registryStorage.IsExist(_omenProfileRoot, string.Empty))
            {
                _ = omenCommandCenterRegistry.TrySetValueToSettings<int>(_migrationFlag, 1);
                this.LogInfo("migration not needed, no profiles");
                return false;
            }
            int migrationFlag;
            // An unreadable flag defaults to 0, which leads to the list check below.
            if ((omenCommandCenterRegistry.TryGetValueFromSettings<int>(_migrationFlag, out migrationFlag, 0))
                 && (migrationFlag == 0))
            {
                if (omenCommandCenterRegistry.TryGetValueFromSettings(_profileMigratedForUsers, out string migratedUsers, "")
                 && migratedUsers.Contains(hpIDUserID))
                {
                    this.LogInfo("migration not needed, already migrated");
                    return false;
                }
            }
            // Marks the headset merge as done for this user before returning true, so a following
            // MergeHeadSetProfileDuplicatesForUserIfNeeded for the same id does nothing.
            this.SetHeadsetProfileMergedFlagForUser(omenCommandCenterRegistry, horizonUserID);
            return true;
        }

        internal virtual bool IsHeadSetMigrationNeededForUser(IOmenCommandCenterRegistry omenCommandCenterRegistry, string horizonUserID)
        {
            // A missing list reads as "", which contains no id, so a user with no entry counts as
            // needing the merge.
            this.LogInfo("IsHeadSetMigrationNeededForUser");

            // Returns true when the user is not yet in the merged list, and the caller merges only
            // in that case.
            return !(omenCommandCenterRegistry.TryGetValueFromSettings(_headsetProfileMigratedForUsers, out string migratedUsers, "")
                    && migratedUsers.Contains(horizonUserID));
        }

        /// <summary>
        /// Appends without checking for an existing entry, so calling it twice for one id stores
        /// that id twice.
        /// </summary>
        internal virtual void SetHeadsetProfileMergedFlagForUser(IOmenCommandCenterRegistry omenCommandCenterRegistry, string horizonUserId)
        {
            this.LogInfo("SetHeadsetProfileMergedFlagForUser");

            omenCommandCenterRegistry.TryGetValueFromSettings(_headsetProfileMigratedForUsers, out string migratedUsers, "");
            // Every entry is stored as "id, ", e.g. "A, " then "A, B, " after adding "B"; later
            // Contains checks depend on this raw text.
            migratedUsers = migratedUsers + horizonUserId + ", ";
            omenCommandCenterRegistry.TrySetValueToSettings<string>(_headsetProfileMigratedForUsers, migratedUsers);
        }

        /// <summary>
        /// Starts a background sync only when the network change leaves the internet available;
        /// losing the connection does nothing.
        /// </summary>
        private void Networking_NetworkStateChanged(object sender, EventArgs e)
        {
            this.LogInfo("Networking_NetworkStateChanged");
            try
            {
                if (Networking.IsInternetAvailable)
                {
                    // The sync is not awaited, so the catch below sees only exceptions thrown
                    // before this call returns.
                    _profileSync?.SyncProfiles(ProfileSyncTrigger.Background);
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        private void HandleLoginStatusChanged()
        {
            // A non-empty device id counts as logged in and an empty one as logged out.
            bool isLoggedIn = !string.IsNullOrEmpty(DeviceIdPublisherStorage.Instance.ReadDeviceIdInfo());
            // Moved to the thread pool so the storage event that raised this is not held up by
            // migration and sync.
            _ = Task.Run(() => this.OnHandleLoginOrLogOut(isLoggedIn));
        }

        /// <summary>
        /// Foreground switching is stopped first, then ProfileManager is told of the change. A
        /// login then reads the account, migrates, syncs and turns switching back on; a logout
        /// starts over with a new sync object. Being async void, it relies on its own catch, since
        /// no caller can observe its exceptions.
        /// </summary>
        private async void OnHandleLoginOrLogOut(bool isLogin)
        {
            this.LogInfo($"ProfileBg [ProfileService]: Handle logout or login.");

            try
            {
                this.LogInfo($"is logged in: {isLogin}");

                // Switching stays off during the transition; on login, HandleSubscribeAppTracking
                // at the end decides whether to turn it back on.
                Features.Services.Games.Common.GameTracking.AppTrackingManager.Instance.Unsubscribe(HandleForegroundChanged);
                await ProfileManager.Instance.OnLoginOrLogoutEvent(isLogin);

                if (isLogin)
                {
                    // Each pass either breaks on incomplete account info, ends the loop by setting
                    // the counter to 3 on success, or adds 1 on an exception. Three exceptions in
                    // a row give counts 1, 2, 3 and the loop stops. Migration swallows its own
                    // errors, so the retries come from reading account info.
                    await Task.Run(() =>
                    {
                        this.LogInfo("_retryHandleLoginStateChanged reset to 0 try");
                        _retryHandleLoginStateChanged = 0;
                        do
                        {
                            try
                            {
                                AccountPublisherStorage.Instance.UnregisterContentChangedEvent(HandleLoginStatusChanged);//Unregister to avoid new again account info written happens and new task is fired.

                                var accountInfo = AccountPublisherStorage.Instance.ReadAccountInfo();
                                this.LogInfo("LoginStatusChanged Logs after read account info");

                                if (accountInfo == null || string.IsNullOrEmpty(accountInfo.UserId) || string.IsNullOrEmpty(accountInfo.HorizonUserId))
                                {
                                    this.LogInfo("LoginStatusChanged UserID not loaded yet. Registering to wait until content is written to try again Enter.");
                                    // When account content is written later,
                                    // HandleLoginStatusChanged runs again and repeats this whole
                                    // method with fresh data.
                                    AccountPublisherStorage.Instance.RegisterContentChangedEvent(HandleLoginStatusChanged);
                                    this.LogInfo("LoginStatusChanged UserID not loaded yet. Registering to wait until content is written to try again Exit.");
                                    // The break leaves only the loop; the sync and tracking steps
                                    // after it still run for this login.
                                    break;
                                }

                                this.LogInfo("User logged in");
                                // Set before migrating, so this pass is the last one whatever the
                                // migration does.
                                _retryHandleLoginStateChanged = _retryAttempts;
                                this.MigrateUserProfilesIfNeed(new Core.Common.Storage.RegistryStorage("SOFTWARE\\IXVEVO\\OMEN Ally"), accountInfo.UserId, accountInfo.HorizonUserId, new OmenCommandCenterRegistry());
                            }
                            catch (Exception ex)
                            {
                                this.LogInfo("HandleLoginStatusChanged catch : retry : " + _retryHandleLoginStateChanged);
                                _retryHandleLoginStateChanged++;
                                this.LogError(ex.Message);
                            }
                        } while (_retryHandleLoginStateChanged >= 0 && _retryHandleLoginStateChanged < _retryAttempts);
                    });

                    this.LogInfo("about to sync profiles from cloud");
                    // Awaited so the profiles are synced before the persistent profile or
                    // foreground switching is applied.
                    await _profileSync?.SyncProfiles(ProfileSyncTrigger.Background);
                    this.HandleSubscribeAppTracking();
                }
                else
                {
                    // User has logout, and need reset the sync list.
                    _profileSync = new ProfileSync();
                }
            }
            catch (Exception ex)
            {
                // Both the login and the logout path end here on an exception, so a failed sync
                // also skips HandleSubscribeAppTracking.
                this.LogError("ProfileService:OnHandleLoginOrLogOut; " + ex.Message);
            }


        }

        /// <summary>
        /// A persistent profile overrides foreground switching: if one exists it becomes the
        /// current profile and is sent to the server, and no foreground handler is added; otherwise
        /// foreground changes start choosing profiles.
        /// </summary>
        private void HandleSubscribeAppTracking()
        {
            this.LogInfo("HandleSubscribeAppTracking");
            if (ProfileManager.Instance.PersistentProfile != null)
            {
                this.LogInfo("ProfileService, setting current profile");
                ProfileManager.Instance.CurrentProfile = ProfileManager.Instance.PersistentProfile;
                ProfileManager.Instance.SendProfileChangedToServer();
            }
            else
            {
                Features.Services.Games.Common.GameTracking.AppTrackingManager.Instance.Subscribe(HandleForegroundChanged);
            }
        }

        /// <summary>
        /// to read profile syncs sent from the UI
        /// </summary>
        /// <param name="profileSyncParams"></param>
        private void OnProfileSync(ProfileSyncParams profileSyncParams)
        {
            this.LogInfo("OnProfileSync");
            // A null request is ignored; otherwise the trigger and its data are passed on
            // unchanged, and the sync is not awaited.
            if (profileSyncParams != null)
            {
                _profileSync?.SyncProfiles(profileSyncParams.Trigger, profileSyncParams.Data);
            }
        }

        /// <summary>
        /// Works only when cloud sync is enabled. Online, the profile is deleted in the cloud and
        /// its local repository entry is removed by sub-key path; offline, it is only marked
        /// deleted by id, so a later sync can carry the deletion.
        /// </summary>
        private void OnProfileDeleted(string profileId)
        {
            this.LogInfo("OnProfileDeleted for profileId: " + profileId);
            // delete profile from cloud if setting is enabled
            var profileStore = new GameProfileStore();
            if (profileStore.IsCloudSyncEnabled)
            {
                // delete profile from cloud if we have internet - otherwise mark it as deleted in database
                if (Networking.IsInternetAvailable)
                {
                    var cloudApi = new ProfileCloudApi(new OCCAuthProvider(), new OCCCommonStore());
                    // The sub-key path is looked up before anything is deleted.
                    var subKeyInProfile = ProfileStorageUtility.GetSubKeyInProfile(profileId);
                    cloudApi.DeleteProfile(profileId);
                    ProfileDataRepository.Instance.DeleteProfile(subKeyInProfile);
                }
                else
                {
                    ProfileDataRepository.Instance.MarkAsDeleted(new ProfileEntry { ID = profileId });
                }
            }
        }
        /// <summary>
        /// Marks the deleted sub-key with the current Unix-second time, then, when online, syncs
        /// with data of the form "path;timestamp", such as "Lighting\Zone1;1000" for path
        /// "Lighting\Zone1" at time 1000.
        /// </summary>
        private void OnSubkeyDeleted(string path)
        {
            var profileStore = new GameProfileStore();
            if (profileStore.IsCloudSyncEnabled)
            {
                // One timestamp is used for both the repository mark and the sync data, so both
                // refer to the same deletion.
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                ProfileDataRepository.Instance.MarkAsDeleted(new ProfileEntry { ID = path, Timestamp = timestamp });
                if (Networking.IsInternetAvailable)
                {
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        await _profileSync?.SyncProfiles(ProfileSyncTrigger.SubKeyDeleted, $"{path};{timestamp}");
                    });
                }
            }
        }
        /// <summary>
        /// The value entry id joins feature and key with the path separator, such as "Fan" and
        /// "Mode" giving "Fan\Mode" on Windows; unlike sub-key deletion, the sync is sent with no
        /// data.
        /// </summary>
        private void OnValueDeleted(string feature, string valueKey)
        {
            CoreUtilitiesLogger.LogInfo("OnValueDeleted ");
            var profileStore = new GameProfileStore();
            if (profileStore.IsCloudSyncEnabled)
            {
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                ProfileDataRepository.Instance.MarkValueAsDeleted(new ProfileEntry { ID = Path.Combine(feature, valueKey), Timestamp = timestamp }, timestamp);
                if (Networking.IsInternetAvailable)
                {
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        await _profileSync?.SyncProfiles(ProfileSyncTrigger.ValueDeleted);
                    });
                }
            }
        }

        /// <summary>
        /// A changed macro is first marked deleted as a feature and then re-added entry by entry
        /// with the same timestamp, so the repository holds fresh entries for everything it
        /// contains; the sync is called without Task.Run and is not awaited.
        /// </summary>
        private void OnMacroChanged(string macroPath)
        {
            var profileStore = new GameProfileStore();
            if (profileStore.IsCloudSyncEnabled)
            {
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                ProfileDataRepository.Instance.MarkFeatureAsDeleted(new ProfileEntry { ID = macroPath, Timestamp = timestamp }, timestamp);

                // The flag is passed as true because the cloud-sync check was already made just
                // above.
                this.WriteTimestampsToDb(macroPath, timestamp, true);

                if (Networking.IsInternetAvailable)
                {
                    _profileSync?.SyncProfiles(ProfileSyncTrigger.MacroChanged);
                }
            }
        }

        /// <summary>
        /// Marks the macro feature deleted, then, when online, deletes that feature in the cloud
        /// under the "Macros" category before syncing. For example, "MyMacro\Key1" gives the macro
        /// name "MyMacro".
        /// </summary>
        private void OnMacroDeleted(string macroPath)
        {
            var profileStore = new GameProfileStore();
            if (profileStore.IsCloudSyncEnabled)
            {
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                ProfileDataRepository.Instance.MarkFeatureAsDeleted(new ProfileEntry { ID = macroPath, Timestamp = timestamp }, timestamp);
                if (Networking.IsInternetAvailable)
                {
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        var slashIndex = macroPath.IndexOf('\\');
                        // The part before the first backslash is the macro name; a path with no
                        // backslash is a whole macro and is its own name.
                        var macroName = slashIndex >= 0 ? macroPath.Substring(0, slashIndex) : macroPath;
                        await new ProfileCloudApi(new OCCAuthProvider(), new OCCCommonStore()).DeleteProfileFeature("Macros", macroName, macroPath, timestamp);
                        await _profileSync?.SyncProfiles(ProfileSyncTrigger.MacroChanged);
                    });
                }
            }
        }

        /// <summary>
        /// Does nothing when the flag is false. Otherwise it adds an entry for the path and one for
        /// each value name under it, all with the same timestamp: path "M1" with values "a" and "b"
        /// gives "M1", "M1\a" and "M1\b".
        /// </summary>
        internal virtual void WriteTimestampsToDb(string path, long timestamp, bool isCloudSyncEnabled)
        {         
            if (isCloudSyncEnabled)
            {
                ProfileDataRepository.Instance.AddProfileEntry(path, timestamp);
                // The empty root passes the full path straight to GetValueNames.
                var featureStorage = ProfileFactory.CreateCloudProfileStorage(string.Empty);
                var allItems = featureStorage.GetValueNames(path);
                foreach (string item in allItems)
                {
                    ProfileDataRepository.Instance.AddProfileEntry(Path.Combine(path, item), timestamp);
                }
            }
        }

        /// <summary>
        /// Each foreground change cancels the run still in progress and starts a new one with its
        /// own token, so only the newest change should reach SwitchToProfile. The token is checked
        /// again before each step that can switch profiles, and passing it to Task.Run keeps a run
        /// cancelled before it starts from running at all.
        /// </summary>
        private void HandleForegroundChanged(object sender, ForegroundProcessChangedEventArgs fgApp)
        {
            CancellationToken token;
            lock (_fgAppHandlerLocker)
            {
                if (_tsk != null && !(_tsk.IsCompleted) && _tokenSource != null)
                {
                    _tokenSource.Cancel();
                }

                _tokenSource = new CancellationTokenSource();
                token = _tokenSource.Token;
            }

            // Assigned outside the lock, so the next event reads whichever run was stored last.
            _tsk = Task.Run(
                () =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    // Matching is by substring of the full executable path, so any path containing
                    // either name counts as excluded.
                    var excludedAppProcessList = new List<string>();
                    excludedAppProcessList.Add(_occProcessName);
                    excludedAppProcessList.Add(_olsProcessName);
                    // A process outside the tracking list switches to the desktop profile, unless
                    // it is one of the excluded apps, which leaves the current profile as it is.
                    if (fgApp.New.AppBeingTrack == null)
                    {
                        // it is a new process, but not in tracking list, currently just filter these processes
                        var previousActiveAppInExclusion = false;
                        foreach (var excludedApp in excludedAppProcessList)
                        {
                            if (fgApp.New.FullpathFile.Contains(excludedApp))
                            {
                                this.LogInfo($"ProfileBg [ProfileService] HandleForegroundChanged - {fgApp.New.ProcessName} is brought to foreground!");
                                previousActiveAppInExclusion = true;
                                break;
                            }
                        }

                        if (!previousActiveAppInExclusion)
                        {
                            if (!(token.IsCancellationRequested))
                            {
                                this.SwitchToProfile(GetProfileById(ProfileManager.Instance.DesktopProfileId));
                            }
                        }

                        return;
                    }
                    else
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        // A tracked app is matched by its friendly name against each profile's app
                        // list, and the desktop profile is used when no profile names it.
                        var appFriendlyName = fgApp.New.AppBeingTrack.FriendlyName;

                        foreach (var excludedApp in excludedAppProcessList)
                        {
                            if (fgApp.New.FullpathFile.Contains(excludedApp))
                            {
                                this.LogInfo($"ProfileBg [ProfileService] HandleForegroundChanged - Excluded app is brought to foreground!");
                                return;
                            }
                        }

                        this.LogInfo($"ProfileBg [ProfileService] HandleForegroundChanged - {appFriendlyName} is brought to foreground!");
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        // Null when no profile lists this name.
                        var matchedProfile = MatchProfile(appFriendlyName);
                        if (matchedProfile != null)
                        {
                            if (!(token.IsCancellationRequested))
                            {
                                this.SwitchToProfile(matchedProfile, appFriendlyName);
                            }

                            return;
                        }
                        else if (!(token.IsCancellationRequested))
                        {
                            this.SwitchToProfile(GetProfileById(ProfileManager.Instance.DesktopProfileId));
                        }
                    }
                },
                token);
        }

        /// <summary>
        /// An active persistent profile stops foreground switching. Otherwise switching is turned
        /// back on, but only while logged in; a logged-out user gets neither change.
        /// </summary>
        private void HandlePersistentProfileUpdated(bool active)
        {
            this.LogInfo($"ProfileBg [ProfileService]: Handle persistent profile updated event: {active}");
            // Enable profile changing when don't have active persistent profile
            if (active && ProfileManager.Instance.PersistentProfile != null)
            {
                Features.Services.Games.Common.GameTracking.AppTrackingManager.Instance.Unsubscribe(HandleForegroundChanged);
            }
            else if (LoginStatusPublisherStorage.Instance.GetLoginStatus())
            {
                Features.Services.Games.Common.GameTracking.AppTrackingManager.Instance.Subscribe(HandleForegroundChanged);
            }
        }

        private IProfile GetProfileById(string profileId)
        {
            // The default profile replaces a failed load, so callers always get a profile to
            // switch to.
            return ProfileStorage.LoadProfile(profileId) ?? ProfileFactory.CreateDefaultProfile();
        }

        /// <summary>
        /// With fewer profiles than processors the list is searched in order and the first match
        /// wins, for example 4 profiles on 8 processors. Otherwise the search runs in parallel, and
        /// when several profiles list the app, the one kept is whichever write lands last. Returns
        /// null on no match.
        /// </summary>
        private IProfile MatchProfile(string appFriendlyName)
        {
            IProfile pMatched = null;
            var profiles = ProfileManager.Instance.GetAllProfiles();
            if (profiles.Count < Environment.ProcessorCount)
            {
                foreach (var profile in profiles)
                {
                    if (profile.AppList.Contains(appFriendlyName))
                    {
                        pMatched = profile;
                        break;
                    }
                }
            }
            else
            {
                Parallel.ForEach(profiles, p =>
                {
                    if (p.AppList.Contains(appFriendlyName))
                    {
                        // Interlocked.Exchange makes each write to pMatched atomic, so the result
                        // is always one of the matching profiles.
                        Interlocked.Exchange(ref pMatched, p);
                    }
                });
            }

            return pMatched;
        }

        private void OnProfileChangedFromUi()
        {
            this.LogInfo("ProfileBg [ProfileService]: Profile is changed from a UI selection");
            // The UI has already set this profile, so only the toast is shown here; nothing is
            // switched or sent to the server.
            var profile = ProfileManager.Instance.CurrentProfile;
            this.LogInfo("ProfileBg [ProfileService]: currentProfile: " + profile.Id + " Name: " + profile.Name);

            ProfileToast.Show(profile.Id, profile.Name, profile.IconPath);
        }

        private void SwitchToProfile(IProfile profile, string gameName = "")
        {
            // Nothing happens for a null profile or one whose id matches the current profile, so
            // repeated foreground events for the same app show no repeated toast.
            if (profile != null && profile.Id != ProfileManager.Instance.CurrentProfile.Id)
            {
                this.LogInfo("ProfileBg [ProfileService]: Current profile is from [" + ProfileManager.Instance.CurrentProfile.Name + "] changed to [" + profile.Name + "]");

                ProfileManager.Instance.CurrentProfile = profile;
                // The new current profile is set before the server is told, so the notice carries
                // the new profile.
                ProfileManager.Instance.SendProfileChangedToServer();

                this.LogInfo("ProfileBg [ProfileService]: Requesting toast for profile " + ProfileManager.Instance.CurrentProfile.Name);

                ProfileToast.Show(profile.Id, profile.Name, profile.IconPath);
            }
        }

        /// <summary>
        /// Only a connect event whose flag is true starts a sync, with the device type name as its
        /// data; disconnects are ignored.
        /// </summary>
        protected virtual void DeviceChangeEventHandler(DeviceChangeEventObject obj)
        {
            if (obj.IsConnected == true)
            {
                _ = Task.Run(() =>
                    _profileSync?.SyncProfiles(ProfileSyncTrigger.DeviceConnected, obj.Type.ToString())
                );
            }
        }

        /// <summary>
        /// Returns true without doing anything; no handler registered in Initial is removed here.
        /// </summary>
        public bool Dispose()
        {
            return true;
        }
    }
}
