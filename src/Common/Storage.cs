/*
 * Builds profile storage below a fixed root, followed by ProfileManager.Instance.UserId, so the
 * user whose profiles are read is decided when each storage is created. LoadProfile treats a key
 * holding a Name value as a profile and reads its name, icon and semicolon-separated app list from
 * it.
 */
using System;
using System.Linq;
using Hp.Omen.SDKs.OmenProfilesBackend;
using IXVEVO.Omen.Core.Common.Storage;

namespace IXVEVO.Omen.Features.Services.Profiles.Common.Storage
{
    public static class ProfileStorage
    {
        /// <summary>The profile under the current user's profile storage, or null when it is missing.</summary>
        public static IProfile LoadProfile(string profileId)
        {
            var storage = ProfileFactory.CreateCloudProfileStorage(profileId);
            // An empty key name reads values at the profile's own key.
            if (!storage.IsExist("", "Name"))
            {
                return null;
            }

            return new Profile
            {
                Id = profileId,
                Name = storage.GetValue("", "Name"),
                IconPath = storage.GetValue("", "IconPath"),
                AppList = (storage.GetValue("", "AppList") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
            };
        }
    }

    public static class ProfileStorageUtility
    {
        /// <summary>Profiles sit directly under the user's profile storage, so a profile's key there is its id.</summary>
        public static string GetSubKeyInProfile(string profileId)
        {
            return profileId;
        }
    }

    public static class ProfileFactory
    {
        /// <summary>
        /// The trailing backslash lets a user id be appended directly.
        /// </summary>
        private const string _profilesKey = "SOFTWARE\\IXVEVO\\OMEN Ally\\Profiles\\";

        public static IProfileProvider CreateProfileProvider()
        {
            return new ProfileProvider();
        }

        /// <summary>The current user's profile storage, at subKey below it.</summary>
        public static IStorage CreateCloudProfileStorage(string subKey)
        {
            // UserId is read at each call, so a storage created before a login keeps pointing at
            // the earlier user; subKey "" leaves a trailing backslash.
            return new RegistryStorage(_profilesKey + ProfileManager.Instance.UserId + "\\" + subKey);
        }

        public static IProfile CreateDefaultProfile()
        {
            // Built in memory and not read from storage, with an empty app list.
            return new Profile { Id = Profile.DefaultProfileId, Name = "Desktop" };
        }

        /// <summary>
        /// Uses the user id it is given rather than ProfileManager's UserId.
        /// </summary>
        private class ProfileProvider : IProfileProvider
        {
            public IStorage GetUserProfileStorage(string userId)
            {
                return new RegistryStorage(_profilesKey + userId);
            }
        }
    }
}
