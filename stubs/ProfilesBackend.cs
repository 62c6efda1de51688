// Stand-in for the profile backend SDK: the legacy migration and the headset merge on the
// registry stand-in, with their log events.
using System;
using IXVEVO.Omen.Core.Common.Storage;

namespace Hp.Omen.SDKs.OmenProfilesBackend
{
    /// <summary>Gives the utilities a user's profile storage.</summary>
    public interface IProfileProvider
    {
        IStorage GetUserProfileStorage(string userId);
    }
}

namespace Hp.Omen.SDKs.OmenProfilesBackend.Utilities
{
    public static class LoggingUtility
    {
        public static event EventHandler<string> LogErrorEvent;

        public static event EventHandler<string> LogInfoEvent;

        internal static void LogError(string message)
        {
            LogErrorEvent?.Invoke(null, message);
        }

        internal static void LogInfo(string message)
        {
            LogInfoEvent?.Invoke(null, message);
        }
    }

    public static class ProfilesUtilities
    {
        private static readonly IStorage _root = new RegistryStorage("SOFTWARE\\IXVEVO\\OMEN Ally");

        /// <summary>Copies the legacy key OmenProfile\hpId, values and sub keys, into Profiles\horizonId.</summary>
        public static void MigrateSingleUserProfilesToProfilesBackend(string hpId, string horizonId)
        {
            var from = "OmenProfile\\" + hpId;
            if (!_root.IsExist(from, ""))
            {
                LoggingUtility.LogError("No legacy profiles under " + from);
                return;
            }

            Copy(from, "Profiles\\" + horizonId);
            LoggingUtility.LogInfo("Migrated " + from + " to Profiles\\" + horizonId);
        }

        /// <summary>In each of the user's profiles, moves the values of accHeadset into accHeadSet (a value already there wins) and deletes accHeadset.</summary>
        public static void MigrateCaseAccHeadsetIntoCaseAccHeadSet(string horizonId, IProfileProvider provider)
        {
            var storage = provider.GetUserProfileStorage(horizonId);
            foreach (var profile in storage.GetSubKeyNames(""))
            {
                var from = profile + "\\accHeadset";
                var to = profile + "\\accHeadSet";
                foreach (var name in storage.GetValueNames(from))
                {
                    if (!storage.IsExist(to, name))
                    {
                        storage.SetValue(to, name, storage.GetValue(from, name));
                    }
                }

                storage.Delete(from, "");
            }

            LoggingUtility.LogInfo("Merged accHeadset into accHeadSet for " + horizonId);
        }

        private static void Copy(string from, string to)
        {
            foreach (var name in _root.GetValueNames(from))
            {
                _root.SetValue(to, name, _root.GetValue(from, name));
            }

            foreach (var subKey in _root.GetSubKeyNames(from))
            {
                Copy(from + "\\" + subKey, to + "\\" + subKey);
            }
        }
    }
}
