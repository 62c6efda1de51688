/*
 * Holds the signed-in user's id and that user's current and persistent profiles, and stores both
 * profile ids in the settings store so LoadUser can restore them. LoadUser sets UserId before it
 * loads any profile, because ProfileStorage resolves every profile id through
 * ProfileManager.Instance.UserId. InitializePipe has to run before ListenCommand or
 * SendProfileChangedToServer, since the pipe names are static and stay null until it does. The
 * listener thread reads one command per line and hands each to HandleCommand, which updates state
 * and invokes the subscribed handlers on that thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Common.Extensions;
using IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService;
using IXVEVO.Omen.Features.Services.Profiles.Common.Storage;
using IXVEVO.UnifiedLogin.Storage;

namespace IXVEVO.Omen.Features.Services.Profiles.Common
{
    /// <summary>
    /// A profile as ProfileStorage.LoadProfile builds it: Id is the profile's key directly below
    /// the user's profile storage.
    /// </summary>
    public interface IProfile
    {
        string Id { get; }

        string Name { get; }

        string IconPath { get; }

        /// <summary>Exe file names of the apps that activate this profile.</summary>
        List<string> AppList { get; }
    }

    /// <summary>
    /// A plain settable implementation that is filled by LoadProfile or CreateDefaultProfile.
    /// </summary>
    public class Profile : IProfile
    {
        /// <summary>The desktop profile's id, and the user id of the shared default profiles.</summary>
        public const string DefaultProfileId = "Default";

        public string Id { get; set; }

        public string Name { get; set; }

        public string IconPath { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so a profile built without apps, such as the
        /// Desktop default, still enumerates safely.
        /// </summary>
        public List<string> AppList { get; set; } = new List<string>();
    }

    /// <summary>
    /// Keeps the current user's active and persistent profiles, and links the background to the UI
    /// process over named pipes: commands "Command|arg|arg" come in as UTF-8 lines on the listen
    /// pipe, profile changes go out on the send pipe.
    /// </summary>
    public class ProfileManager
    {
        /// <summary>
        /// Setting names under which the profile ids are stored: the CurrentProfile setter writes
        /// the first, the PersistentProfile command writes the second, and LoadUser reads both.
        /// </summary>
        private const string _currentProfileSetting = "CurrentProfileId";
        private const string _persistentProfileSetting = "PersistentProfileId";
        /// <summary>
        /// Set only by InitializePipe, and null until then; a null name makes the pipe constructors
        /// throw, which is caught and logged in Listen and SendProfileChangedToServer.
        /// </summary>
        private static string _listenPipeName;
        private static string _sendPipeName;
        private readonly IOmenCommandCenterRegistry _settings = new OmenCommandCenterRegistry();
        /// <summary>
        /// Backing field: LoadUser writes it directly, so loading does not write the id back to the
        /// setting.
        /// </summary>
        private IProfile _currentProfile;
        /// <summary>
        /// Multicast handlers added by the Subscribe methods and invoked from HandleCommand on the
        /// listener thread; subscribing the same handler twice makes it run twice.
        /// </summary>
        private Action _profileChangedFromPipeCommand;
        private Action<ProfileSyncParams> _profileSyncEventFromBg;
        private Action<string> _profileDeleted;
        private Action<string> _subkeyDeleted;
        private Action<string, string> _valueDeleted;
        private Action<string> _macroChanged;
        private Action<string> _macroDeleted;
        private Action<bool> _persistentProfileChanged;

        public static ProfileManager Instance { get; } = new ProfileManager();

        /// <summary>The user whose profiles are in use: the signed-in account's, else DefaultProfileId.</summary>
        public string UserId { get; private set; } = Profile.DefaultProfileId;

        public string DesktopProfileId => Profile.DefaultProfileId;

        /// <summary>While set, the current profile is pinned and foreground apps switch nothing.</summary>
        public IProfile PersistentProfile { get; private set; }

        public IProfile CurrentProfile
        {
            get
            {
                return _currentProfile;
            }
            // The value must not be null, because its Id is read to persist it; the field is
            // assigned before the setting is written.
            set
            {
                _currentProfile = value;
                _settings.TrySetValueToSettings(_currentProfileSetting, value.Id);
            }
        }

        public static void InitializePipe(string listenName, string sendName)
        {
            _listenPipeName = listenName;
            _sendPipeName = sendName;
        }

        /// <summary>
        /// Loads as signed in, so the stored account's user id is used when one exists.
        /// </summary>
        public void InitializeActiveProfileHelper()
        {
            LoadUser(true);
        }

        /// <summary>
        /// A logout skips the account lookup and falls back to DefaultProfileId; the work is done
        /// synchronously and an already completed task is returned.
        /// </summary>
        public Task OnLoginOrLogoutEvent(bool isLogin)
        {
            LoadUser(isLogin);
            return Task.CompletedTask;
        }

        public List<IProfile> GetAllProfiles()
        {
            // Takes each key directly below the user's profile storage as a profile id; keys
            // without a Name value give null from LoadProfile and are dropped.
            return ProfileFactory.CreateCloudProfileStorage(string.Empty).GetSubKeyNames(string.Empty)
                .Select(ProfileStorage.LoadProfile).Where(p => p != null).ToList();
        }

        public void ListenCommand()
        {
            // A background thread does not keep the process alive at exit; each call starts
            // another listener thread.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void SendProfileChangedToServer()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", _sendPipeName, PipeDirection.Out))
                {
                    // Waits up to 500 ms for the server, and the timeout exception when nothing is
                    // listening lands in the catch below.
                    client.Connect(500);
                    // UTF8Encoding(false) writes no byte order mark, so the first line the reader
                    // receives starts with the command name itself.
                    using (var writer = new StreamWriter(client, new UTF8Encoding(false)))
                    {
                        writer.WriteLine("ProfileChanged|" + CurrentProfile.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                // The change is dropped here and is not sent again later.
                this.LogInfo("UI is not listening, profile change not sent: " + ex.Message);
            }
        }

        public void SubscribeProfileChangedFromPipeCommand(Action handler)
        {
            _profileChangedFromPipeCommand += handler;
        }

        public void SubscribeProfileSyncEventFromBg(Action<ProfileSyncParams> handler)
        {
            _profileSyncEventFromBg += handler;
        }

        public void SubscribeProfileDeletedEvent(Action<string> handler)
        {
            _profileDeleted += handler;
        }

        public void SubscribeSubkeyDeletedEvent(Action<string> handler)
        {
            _subkeyDeleted += handler;
        }

        public void SubscribeValueDeletedEvent(Action<string, string> handler)
        {
            _valueDeleted += handler;
        }

        public void SubscribeMacroChangedEvent(Action<string> handler)
        {
            _macroChanged += handler;
        }

        public void SubscribeMacroDeletedEvent(Action<string> handler)
        {
            _macroDeleted += handler;
        }

        public void SubscribePersistentProfileChanged(Action<bool> handler)
        {
            _persistentProfileChanged += handler;
        }

        private void LoadUser(bool isLogin)
        {
            // The null-conditional gives null when no account info is stored, which falls back to
            // the default user below.
            var horizonUserId = isLogin ? AccountPublisherStorage.Instance.ReadAccountInfo()?.HorizonUserId : null;
            // Example: a login whose account has HorizonUserId "u1" gives UserId "u1", while a
            // logout gives "Default".
            UserId = string.IsNullOrEmpty(horizonUserId) ? Profile.DefaultProfileId : horizonUserId;
            // A missing setting or an id whose profile no longer exists under the new user falls
            // back to the Desktop profile, and that fallback is not saved to the setting.
            _currentProfile = LoadProfileFromSetting(_currentProfileSetting) ?? ProfileFactory.CreateDefaultProfile();
            PersistentProfile = LoadProfileFromSetting(_persistentProfileSetting);
            this.LogInfo($"Profiles of user {UserId} loaded, current profile: {_currentProfile.Id}");
        }

        private IProfile LoadProfileFromSetting(string setting)
        {
            _settings.TryGetValueFromSettings(setting, out string profileId);
            // A null or empty id gives null without reading storage.
            return string.IsNullOrEmpty(profileId) ? null : ProfileStorage.LoadProfile(profileId);
        }

        /// <summary>One pipe instance serves the UI's connections one after another, so none is dropped between them.</summary>
        private void Listen()
        {
            // Any exception ends the loop and the thread; nothing restarts it, so no further
            // commands are handled after that.
            try
            {
                // One server instance serves the UI's connections one after another.
                using (var server = new NamedPipeServerStream(_listenPipeName, PipeDirection.In))
                {
                    while (true)
                    {
                        server.WaitForConnection();
                        // The final argument, leaveOpen true, keeps disposing the reader from
                        // closing the server stream, which is reused after Disconnect.
                        using (var reader = new StreamReader(server, Encoding.UTF8, false, 1024, true))
                        {
                            string line;
                            // ReadLine returns null once the client closes its end, which ends
                            // this connection.
                            while ((line = reader.ReadLine()) != null)
                            {
                                HandleCommand(line);
                            }
                        }

                        // Disconnect is required before WaitForConnection can accept the next
                        // client on the same instance.
                        server.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogError("Profile pipe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Each failure, whether a missing field (IndexOutOfRangeException), an unknown profile or
        /// an unknown name, only skips that line. Example: "ProfileSync|Background|x" gives Trigger
        /// Background and Data "x", while "ProfileSync|Background" is skipped.
        /// </summary>
        private void HandleCommand(string line)
        {
            try
            {
                var args = line.Split('|');
                switch (args[0])
                {
                    case "ProfileChanged":
                        // An unknown id throws before the assignment, so the current profile and
                        // its setting stay unchanged and no handler runs.
                        CurrentProfile = LoadKnownProfile(args[1]);
                        _profileChangedFromPipeCommand?.Invoke();
                        break;
                    case "ProfileSync":
                        // Enum.Parse matches the name case-sensitively, so "background" throws and
                        // the line is skipped; fields after args[2] are ignored.
                        _profileSyncEventFromBg?.Invoke(new ProfileSyncParams { Trigger = Enum.Parse<ProfileSyncTrigger>(args[1]), Data = args[2] });
                        break;
                    case "ProfileDeleted":
                        _profileDeleted?.Invoke(args[1]);
                        break;
                    case "SubkeyDeleted":
                        _subkeyDeleted?.Invoke(args[1]);
                        break;
                    case "ValueDeleted":
                        _valueDeleted?.Invoke(args[1], args[2]);
                        break;
                    case "MacroChanged":
                        _macroChanged?.Invoke(args[1]);
                        break;
                    case "MacroDeleted":
                        _macroDeleted?.Invoke(args[1]);
                        break;
                    case "PersistentProfile":
                        // "PersistentProfile|" gives an empty args[1], which clears the pin,
                        // stores an empty id and passes false to the handlers; an unknown id
                        // throws before anything is stored.
                        PersistentProfile = args[1].Length == 0 ? null : LoadKnownProfile(args[1]);
                        _settings.TrySetValueToSettings(_persistentProfileSetting, args[1]);
                        _persistentProfileChanged?.Invoke(PersistentProfile != null);
                        break;
                    default:
                        throw new FormatException("unknown command");
                }
            }
            catch (Exception ex)
            {
                this.LogError($"Pipe command '{line}' skipped: {ex.Message}");
            }
        }

        private static IProfile LoadKnownProfile(string profileId)
        {
            // Unlike ProfileStorage.LoadProfile, a missing profile raises an exception here
            // instead of returning null.
            return ProfileStorage.LoadProfile(profileId) ?? throw new ArgumentException("no profile " + profileId);
        }
    }
}
