/*
 * Drives the profile background plug-in end to end through the same channels the host and UI use.
 * A fixture seeds registry keys under a fresh data folder, publishes a signed-in account, starts
 * the plug-in and waits for its start log. Each test then acts through the command pipe,
 * foreground reports, device events or the publisher storages. It reads results back from profile
 * keys, settings, the local entry database and the cloud API, and it detects progress by counting
 * texts in the captured console log. All tests share one plug-in and one data folder, so parallel
 * runs are disabled and some tests put back the state they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Common.Storage;
using IXVEVO.Omen.Core.Model.Device.IPC;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using IXVEVO.Omen.Core.UI.Common.Interfaces;
using IXVEVO.Omen.Core.Utilities;
using IXVEVO.Omen.Features.Services.Games.Common.GameList;
using IXVEVO.Omen.Features.Services.Games.Common.GameTracking;
using IXVEVO.Omen.Features.Services.Profiles.Common;
using IXVEVO.Omen.Features.Services.Profiles.Common.CloudProfiles.ProfileDatabase;
using IXVEVO.Omen.Features.Services.Profiles.Common.CloudService;
using IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService;
using IXVEVO.UnifiedLogin.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.Omen.Features.Services.Profiles.Background.Tests
{
    /// <summary>
    /// Starts the plug-in once, as the host does, on a fresh data folder: legacy default profiles to
    /// migrate, and signed in as hp1/hz1, a user already migrated but not yet headset-merged.
    /// </summary>
    public class PluginFixture
    {
        /// <summary>
        /// Everything the plug-in writes to the console lands here; readers lock Console.Out around
        /// ToString so a read does not overlap a write made through that writer.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();

        public PluginFixture()
        {
            // On Linux, LocalApplicationData follows XDG_DATA_HOME, so every key of this run lands
            // in a new temporary folder. This must run before any RegistryStorage is used, because
            // the registry folder is read once into a static field.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "profiles-bg-tests-" + Guid.NewGuid()));
            // Redirected before the plug-in starts so its start message, and each toast (logged as
            // "Toast: " plus its XML), can be found by LogCount.
            Console.SetOut(Log);
            var root = new RegistryStorage(ProfileTests.Root);
            // A legacy Default profile that the start-up is expected to migrate into
            // Profiles\Default.
            root.SetValue("OmenProfile\\Default\\p0", "Name", "Zero");
            root.SetValue("OmenProfile\\hp1\\p1", "Name", "Legacy");
            // The list holds each migrated hp id followed by ", ", so hp1 counts as migrated and
            // its legacy p1 ("Legacy") must not overwrite Profiles\hz1\p1 ("Game").
            root.SetValue("Settings", "ProfileMigratedForUsers2", "hp1, ");
            root.SetValue("Profiles\\hz1\\p1", "Name", "Game");
            root.SetValue("Profiles\\hz1\\p1", "AppList", "game.exe;other.exe");
            // On a case-sensitive file system accHeadset and accHeadSet are separate folders. The
            // merge keeps the existing Volume 7 and moves only Eq "bass", because it copies a name
            // only when the target lacks it.
            root.SetValue("Profiles\\hz1\\p1\\accHeadset", "Volume", "5");
            root.SetValue("Profiles\\hz1\\p1\\accHeadset", "Eq", "bass");
            root.SetValue("Profiles\\hz1\\p1\\accHeadSet", "Volume", "7");
            // A second profile with no app list, used as a neutral profile to switch away to.
            root.SetValue("Profiles\\hz1\\pX", "Name", "Other");
            Networking.IsInternetAvailable = true;
            // Published before Initial so the plug-in starts as user hz1.
            ProfileTests.PublishAccount("hp1", "hz1");
            new Entry().Initial();
            // Waits up to the 15 s of WaitUntil for the plug-in's start message.
            ProfileTests.WaitUntil(() =>
            {
                lock (Console.Out)
                {
                    return Log.ToString().Contains("Profile BG Task Started Done");
                }
            });
            // Tracks game.exe only after start-up; p1's AppList names it, so bringing it to the
            // foreground selects p1.
            AppTrackingManager.Instance.AddAppForTracking(new App { FriendlyName = "game.exe" });
        }
    }

    public class ProfileTests : IClassFixture<PluginFixture>
    {
        /// <summary>
        /// The same root key that ProfilesUtilities migrates under, so the tests see the keys the
        /// plug-in writes.
        /// </summary>
        internal const string Root = "SOFTWARE\\IXVEVO\\OMEN Ally";
        private readonly PluginFixture _plugin;

        public ProfileTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        private static string CurrentId => ProfileManager.Instance.CurrentProfile.Id;

        [Fact]
        public void StartUp_MigratesDefaultProfiles_SkipsMigratedUser_AndMergesHeadsetOnce()
        {
            Assert.Equal("Zero", User("Default").GetValue("p0", "Name"));
            Assert.Equal("Game", User().GetValue("p1", "Name"));
            Assert.Equal("7", User().GetValue("p1\\accHeadSet", "Volume"));
            Assert.Equal("bass", User().GetValue("p1\\accHeadSet", "Eq"));
            Assert.False(User().IsExist("p1\\accHeadset", ""));
            var merged = Setting("HeadsetProfileMergedForUsers");
            // Default was merged before hz1; each id is written with a trailing ", ".
            Assert.Contains("Default, hz1, ", merged);

            // The next start: a merged user is not merged again and the list does not grow.
            User().SetValue("p1\\accHeadset", "Eq", "treble");
            // hz1 is already in the merged list, so the recreated accHeadset must survive and the
            // list must stay unchanged.
            new ProfileService().MergeHeadSetProfileDuplicatesForUserIfNeeded("hz1", new OmenCommandCenterRegistry());
            Assert.True(User().IsExist("p1\\accHeadset", ""));
            Assert.Equal(merged, Setting("HeadsetProfileMergedForUsers"));
            // Removes the recreated key so later reads of p1 are not affected.
            User().Delete("p1\\accHeadset", "");
        }

        [Fact]
        public void Migration_IsNeededOnlyForUnlistedUsers_WhenLegacyProfilesExist()
        {
            var service = new ProfileService();
            var registry = new OmenCommandCenterRegistry();
            var root = new RegistryStorage(Root);
            var settings = new RegistryStorage(Root + "\\Settings");
            // A root with no OmenProfile keys needs no migration, and the call is expected to set
            // the IsProfileMigrated2 flag to "1".
            Assert.False(service.IsMigrationNeedForUser(registry, new RegistryStorage("NoLegacy"), "hp1", "hzN"));
            Assert.Equal("1", Setting("IsProfileMigrated2"));

            // An unreadable flag skips the list: migration is needed and the headset merge marked done.
            settings.SetValue("", "IsProfileMigrated2", "garbage");
            // "garbage" can't be converted, so TryGetValueFromSettings returns false. The test
            // expects migration to be needed and hzN to be written to the headset list.
            Assert.True(service.IsMigrationNeedForUser(registry, root, "hp1", "hzN"));
            Assert.Contains("hzN, ", Setting("HeadsetProfileMergedForUsers"));
            settings.SetValue("", "IsProfileMigrated2", "0");
            // With a readable flag of "0", hp1's entry in the list makes migration unnecessary.
            Assert.False(service.IsMigrationNeedForUser(registry, root, "hp1", "hzN"));

            // With no list yet, the first migrated user creates it and is not migrated again.
            var listed = Setting("ProfileMigratedForUsers2");
            settings.Delete("", "ProfileMigratedForUsers2");
            root.SetValue("OmenProfile\\hpN\\pN", "Name", "N");
            // The legacy key OmenProfile\hpN\pN is copied to Profiles\hzN\pN, and hpN starts a new
            // list as "hpN, ".
            service.MigrateUserProfilesIfNeed(root, "hpN", "hzN", registry);
            Assert.Equal("hpN, ", Setting("ProfileMigratedForUsers2"));
            Assert.Equal("N", User("hzN").GetValue("pN", "Name"));
            User("hzN").SetValue("pN", "Name", "Edited");
            // hpN is now listed, so the edited value must not be replaced by the legacy "N".
            service.MigrateUserProfilesIfNeed(root, "hpN", "hzN", registry);
            Assert.Equal("Edited", User("hzN").GetValue("pN", "Name"));
            // Restores the earlier list with hpN added, so later calls see every user migrated so
            // far.
            settings.SetValue("", "ProfileMigratedForUsers2", listed + "hpN, ");
        }

        [Fact]
        public void UiSelection_MakesTheProfileCurrent_AndShowsItsToast()
        {
            // The toast's launch argument names the selected profile, so waiting for it shows the
            // pipe command was handled.
            AndWaitForLog("launch=\"profileId=p1\"", () => Send("ProfileChanged|p1"));
            Assert.Equal("p1", CurrentId);
            Assert.Equal("p1", Setting("CurrentProfileId"));
        }

        [Fact]
        public void Pipe_SkipsBadLines_AndKeepsListening()
        {
            var skipped = LogCount("skipped");
            // Three lines fail: an unknown command, a command with the wrong number of fields, and
            // an unknown profile. Each logs "skipped". The last line still takes effect, which
            // shows the listener stayed alive.
            AndWaitForLog("launch=\"profileId=pX\"", () => Send("Bogus", "ValueDeleted|one-arg", "ProfileChanged|missing", "ProfileChanged|pX"));
            Assert.Equal(skipped + 3, LogCount("skipped"));
            Assert.Equal("pX", CurrentId);
        }

        [Fact]
        public void Foreground_TrackedGameSwitches_OwnAppIsIgnored_UntrackedAppBringsDesktop()
        {
            // Starts from pX so that the later switch to p1 can be seen.
            AndWaitForLog("launch=\"profileId=pX\"", () => Send("ProfileChanged|pX"));
            Assert.Equal("ProfileChanged|p1", SwitchTo("C:\\Games\\game.exe"));
            Assert.Equal("p1", CurrentId);
            // The plug-in's own process is expected to be ignored and logged as excluded, leaving
            // p1 current.
            AndWaitForLog("Excluded app", () => AppTrackingManager.Instance.ReportForegroundProcess("/opt/" + Constants.FOREGROUND_APP_EXE_NAME));
            Assert.Equal("p1", CurrentId);
            // An app no profile tracks brings back the default profile.
            Assert.Equal("ProfileChanged|" + Profile.DefaultProfileId, SwitchTo("/usr/bin/editor"));
        }

        [Fact]
        public void PersistentProfile_StopsSwitching_UntilUnpinned()
        {
            AndWaitForLog("launch=\"profileId=pX\"", () => Send("ProfileChanged|pX"));
            // Pinning p1 is acknowledged with a log of the new state, True here.
            AndWaitForLog("updated event: True", () => Send("PersistentProfile|p1"));
            Assert.Equal("p1", Setting("PersistentProfileId"));
            AppTrackingManager.Instance.ReportForegroundProcess("/games/game.exe");
            // Nothing is logged when a switch is suppressed, so the test simply gives the plug-in
            // a second to react.
            Thread.Sleep(1000);
            Assert.Equal("pX", CurrentId);

            // An empty id unpins the profile and logs False.
            AndWaitForLog("updated event: False", () => Send("PersistentProfile|"));
            Assert.Null(ProfileManager.Instance.PersistentProfile);
            Assert.Equal("ProfileChanged|p1", SwitchTo("/games/game.exe"));
        }

        [Fact]
        public void SyncRequestFromUi_SendsNewerLocalValues()
        {
            User().SetValue("pU", "v", "ui");
            // Local timestamp 20 with no cloud entry, so the sync requested from the UI must
            // upload the value.
            ProfileDataRepository.Instance.AddProfileEntry("pU\\v", 20);
            Send("ProfileSync|Background|");
            WaitUntil(() => Cloud("pU\\v")?.Value == "ui");
        }

        [Fact]
        public void ProfileDeleted_Online_LeavesTheCloud_Offline_IsMarkedAndSyncedWhenTheNetworkIsBack()
        {
            SeedCloud("pOn\\Name", 10, "On");
            ProfileDataRepository.Instance.AddProfileEntry("pOn\\Name", 10);
            // Online: the cloud entry becomes deleted and the local entry is removed.
            Send("ProfileDeleted|pOn");
            WaitUntil(() => Cloud("pOn\\Name").IsDeleted && Local("pOn\\Name") == null);

            // Offline: only the local entry is marked. The cloud changes once the network flag
            // returns true, which also leaves the shared state online for later tests.
            Networking.IsInternetAvailable = false;
            SeedCloud("pOff\\Name", 10, "Off");
            ProfileDataRepository.Instance.AddProfileEntry("pOff\\Name", 10);
            Send("ProfileDeleted|pOff");
            WaitUntil(() => Local("pOff\\Name").IsDeleted);
            Assert.False(Cloud("pOff\\Name").IsDeleted);
            Networking.IsInternetAvailable = true;
            WaitUntil(() => Cloud("pOff\\Name").IsDeleted);
        }

        [Fact]
        public void SubkeyDeleted_ReachesTheCloud_WithAllBelowIt()
        {
            SeedCloud("pS\\sub\\v", 10, "x");
            Send("SubkeyDeleted|pS\\sub");
            // Deleting a sub key marks the sub key itself and every value below it, both locally
            // and in the cloud.
            WaitUntil(() => Cloud("pS\\sub")?.IsDeleted == true && Cloud("pS\\sub\\v").IsDeleted && Local("pS\\sub\\v")?.IsDeleted == true);
        }

        [Fact]
        public void ValueDeleted_ReachesTheCloud_ForThatValueOnly()
        {
            SeedCloud("pV\\feat\\val", 10, "1");
            SeedCloud("pV\\feat\\other", 10, "2");
            Send("ValueDeleted|pV\\feat|val");
            WaitUntil(() => Cloud("pV\\feat\\val").IsDeleted);
            Assert.False(Cloud("pV\\feat\\other").IsDeleted);
        }

        [Fact]
        public void MacroChanged_RestampsItsValues_AndSendsThem()
        {
            User().SetValue("M2", "step", "a");
            ProfileDataRepository.Instance.AddProfileEntry("M2\\step", 10);
            Send("MacroChanged|M2");
            WaitUntil(() => Cloud("M2\\step")?.Value == "a");
            // Re-stamping gives the macro and each of its values the same timestamp.
            Assert.Equal(Local("M2").Timestamp, Local("M2\\step").Timestamp);
            Assert.False(Local("M2\\step").IsDeleted);
        }

        [Fact]
        public void MacroDeleted_WholeMacro_IsDeletedInTheCloud()
        {
            SeedCloud("M1\\step", 10, "a");
            Send("MacroDeleted|M1");
            WaitUntil(() => Cloud("M1")?.IsDeleted == true && Cloud("M1\\step").IsDeleted);
        }

        [Fact]
        public void SyncOff_MarksAndSendsNothing()
        {
            var settings = new RegistryStorage(Root + "\\Settings");
            // Sync is switched back on before the asserts, so a failing assert can't leave it off
            // for other tests.
            settings.SetValue("", "IsCloudSyncEnabled", "False");
            // Lines are handled in order, so the toast from the final ProfileChanged shows that
            // every delete command before it was processed.
            AndWaitForLog("launch=\"profileId=pX\"", () => Send("SubkeyDeleted|off", "ValueDeleted|off|v", "MacroDeleted|off", "ProfileDeleted|off", "ProfileChanged|pX"));
            settings.SetValue("", "IsCloudSyncEnabled", "True");
            Assert.Null(Local("off"));
            Assert.Null(Local("off\\v"));
            Assert.Null(Cloud("off"));
        }

        [Fact]
        public void SignIn_SwitchesUser_MigratesAndSyncsDown_SignOut_SwitchesBack()
        {
            new RegistryStorage(Root).SetValue("OmenProfile\\hp2\\p2", "Name", "Two");
            // Cloud data is filed by hp id, so hp2.json holds what signing in as hp2 should bring
            // down.
            new ProfileDataRepository(Path.Combine(ProfileDataRepository.DataFolder, "Cloud", "hp2.json")).AddProfileEntry("p2c\\Name", 100, "FromCloud");
            // Signs out first so the next sign-in is a real user change; the user id then falls
            // back to the default profile id.
            PublishAccount(null, null);
            WaitUntil(() => ProfileManager.Instance.UserId == Profile.DefaultProfileId);

            // The plug-in logs HandleSubscribeAppTracking once a sign-in has been processed; by
            // then the migration and the download are expected to be done.
            AndWaitForLog("HandleSubscribeAppTracking", () => PublishAccount("hp2", "hz2"));
            Assert.Equal("hz2", ProfileManager.Instance.UserId);
            Assert.Equal("Two", User("hz2").GetValue("p2", "Name"));
            Assert.Equal("FromCloud", User("hz2").GetValue("p2c", "Name"));

            PublishAccount(null, null);
            WaitUntil(() => ProfileManager.Instance.UserId == Profile.DefaultProfileId);
            // Signs back in as hp1/hz1, the user the other tests expect.
            AndWaitForLog("HandleSubscribeAppTracking", () => PublishAccount("hp1", "hz1"));
            Assert.Equal("hz1", ProfileManager.Instance.UserId);
        }

        [Fact]
        public void DeviceConnected_Syncs_AndIsKnownAsAttached()
        {
            User().SetValue("pD", "v", "dev");
            ProfileDataRepository.Instance.AddProfileEntry("pD\\v", 20);
            // Connecting a device is expected to start a sync and to record the device as
            // attached.
            OmenHwndSourceHook.Instance.RaiseDeviceChange(new DeviceChangeEventObject { IsConnected = true, Type = AccessoryType.Thor });
            WaitUntil(() => Cloud("pD\\v")?.Value == "dev");
            Assert.True(ProfileDeviceManager.IsAttached(AccessoryType.Thor));
            Assert.True(ProfileDeviceManager.IsAnyAttached());

            OmenHwndSourceHook.Instance.RaiseDeviceChange(new DeviceChangeEventObject { IsConnected = false, Type = AccessoryType.Thor });
            Assert.False(ProfileDeviceManager.IsAnyAttached());
        }

        [Fact]
        public async Task Sync_NewerSideWinsEachEntry_AndDeletionsTravel()
        {
            var db = ProfileDataRepository.Instance;
            User().SetValue("pW", "up", "local");
            // Local 200 beats cloud 100, so the value goes up.
            db.AddProfileEntry("pW\\up", 200);
            SeedCloud("pW\\up", 100, "old");
            User().SetValue("pW", "down", "stale");
            // Cloud 300 beats local 100, so "cloud" comes down into the registry.
            db.AddProfileEntry("pW\\down", 100);
            SeedCloud("pW\\down", 300, "cloud");
            User().SetValue("pW", "gone", "here");
            db.AddProfileEntry("pW\\gone", 100);
            // A deletion in the cloud at 300 beats the local value at 100, so the registry value
            // is removed and the local entry is marked deleted.
            SeedCloud("pW\\gone", 300, null, true);

            await new ProfileSync().SyncProfiles(ProfileSyncTrigger.Background);
            Assert.Equal("local", Cloud("pW\\up").Value);
            Assert.Equal("cloud", User().GetValue("pW", "down"));
            Assert.False(User().IsExist("pW", "gone"));
            Assert.True(Local("pW\\gone").IsDeleted);
        }

        [Fact]
        public void Database_MarksWhatIsBelow_AddRevives_DeleteProfileDropsTheSubTree()
        {
            var file = Path.Combine(ProfileDataRepository.DataFolder, "rules.json");
            var db = new ProfileDataRepository(file);
            foreach (var id in new[] { "f", "f\\a", "f/sub/b", "fx", "g", "g\\v" })
            {
                db.AddProfileEntry(id, 1);
            }

            // Marks f and everything below it at timestamp 5. "fx" only shares the prefix, and
            // "f/sub/b" is expected to be stored as "f\sub\b".
            db.MarkFeatureAsDeleted(new ProfileEntry { ID = "f" }, 5);
            // Adding an entry again revives it with the new timestamp, 6.
            db.AddProfileEntry("f\\a", 6);
            db.MarkValueAsDeleted(new ProfileEntry { ID = "g" }, 7);
            // Reads a new instance from the same file to check that the marks were saved.
            var saved = new ProfileDataRepository(file).GetProfileEntries().ToDictionary(e => e.ID);
            Assert.True(saved["f\\sub\\b"].IsDeleted);
            Assert.Equal(5, saved["f\\sub\\b"].Timestamp);
            Assert.False(saved["f\\a"].IsDeleted);
            Assert.False(saved["fx"].IsDeleted);
            Assert.True(saved["g"].IsDeleted);
            // A value deletion touches only g itself, not g\v below it.
            Assert.False(saved["g\\v"].IsDeleted);

            db.DeleteProfile("f");
            // DeleteProfile removes f and all below it; the unrelated entries remain.
            Assert.Equal(new[] { "fx", "g", "g\\v" }, db.GetProfileEntries().Select(e => e.ID).OrderBy(id => id));
        }

        /// <summary>The sign-in app publishing an account; null ids sign out.</summary>
        internal static void PublishAccount(string userId, string horizonUserId)
        {
            // Account, login status and device id are published in turn, and each raises its own
            // content-changed event.
            AccountPublisherStorage.Instance.WriteAccountInfo(userId, horizonUserId);
            LoginStatusPublisherStorage.Instance.WriteLoginStatus(userId != null);
            DeviceIdPublisherStorage.Instance.WriteDeviceIdInfo(userId == null ? null : "device-1");
        }

        internal static void WaitUntil(Func<bool> condition)
        {
            // Polls every 50 ms and fails with "timed out" after 15 s.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Without an argument it reads the profiles of hz1, the fixture's user.
        /// </summary>
        private static IStorage User(string userId = "hz1")
        {
            return new RegistryStorage(Root + "\\Profiles\\" + userId);
        }

        private static string Setting(string name)
        {
            // Returns null when the setting is missing, since GetValue gives null for an absent
            // value.
            return new RegistryStorage(Root + "\\Settings").GetValue("", name);
        }

        private static ProfileEntry Local(string id)
        {
            return ProfileDataRepository.Instance.GetProfileEntries().FirstOrDefault(e => e.ID == id);
        }

        private static ProfileEntry Cloud(string id)
        {
            // Blocks on the task. The entries are those visible with the account published at that
            // moment.
            return new ProfileCloudApi(new OCCAuthProvider(), new OCCCommonStore()).GetProfileEntries().Result.FirstOrDefault(e => e.ID == id);
        }

        private static void SeedCloud(string id, long timestamp, string value, bool isDeleted = false)
        {
            var entry = new ProfileEntry { ID = id, Timestamp = timestamp, Value = value, IsDeleted = isDeleted };
            new ProfileCloudApi(new OCCAuthProvider(), new OCCCommonStore()).UploadProfileEntries(new List<ProfileEntry> { entry });
        }

        /// <summary>The UI writing command lines to the plug-in's pipe.</summary>
        private static void Send(params string[] lines)
        {
            // Connect throws if the plug-in's pipe server is not listening within 5 s; disposing
            // the writer flushes the lines and closes the pipe.
            using (var client = new NamedPipeClientStream(".", "IXVEVO.Omen.Features.Services.Profiles.Background", PipeDirection.Out))
            {
                client.Connect(5000);
                using (var writer = new StreamWriter(client))
                {
                    foreach (var line in lines)
                    {
                        writer.WriteLine(line);
                    }
                }
            }
        }

        /// <summary>Brings a process to the foreground; returns what the plug-in then tells the UI, once its toast is shown.</summary>
        private string SwitchTo(string fullPath)
        {
            // The server must exist before the foreground report, because the plug-in connects to
            // it as a client to tell the UI about the switch.
            using (var ui = new NamedPipeServerStream("IXVEVO.Omen.Background.ProfileFg", PipeDirection.In))
            {
                var toasts = LogCount("Toast:");
                AppTrackingManager.Instance.ReportForegroundProcess(fullPath);
                Assert.True(ui.WaitForConnectionAsync().Wait(15000));
                var line = new StreamReader(ui).ReadLine();
                // Waits for the toast too, so the switch is complete before the caller checks the
                // current profile.
                WaitUntil(() => LogCount("Toast:") > toasts);
                return line;
            }
        }

        private int LogCount(string text)
        {
            lock (Console.Out)
            {
                var log = _plugin.Log.ToString();
                // Counts non-overlapping occurrences. For example, "a skipped b skipped" loses 14
                // characters when "skipped" (7) is removed, which gives 2.
                return (log.Length - log.Replace(text, "").Length) / text.Length;
            }
        }

        /// <summary>Runs the action, then waits until the log holds the text once more.</summary>
        private void AndWaitForLog(string text, Action action)
        {
            // Counted before the action, so text logged by earlier tests cannot satisfy the wait.
            var count = LogCount(text);
            action();
            WaitUntil(() => LogCount(text) > count);
        }
    }
}
