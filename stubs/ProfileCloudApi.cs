// Stand-in for the profile cloud service: each user's cloud copy is kept in
// LocalApplicationData/IXVEVO/Cloud/<userId>.json, in the entry form of the local sync database.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Features.Services.Profiles.Common.CloudProfiles.ProfileDatabase;

namespace IXVEVO.Omen.Features.Services.Profiles.Common.CloudService
{
    public class ProfileCloudApi
    {
        private readonly ProfileDataRepository _cloud;

        public ProfileCloudApi(OCCAuthProvider authProvider, OCCCommonStore commonStore)
        {
            _cloud = new ProfileDataRepository(Path.Combine(ProfileDataRepository.DataFolder, "Cloud", authProvider.UserId + ".json"));
        }

        public Task DeleteProfile(string profileId)
        {
            _cloud.MarkAsDeleted(new ProfileEntry { ID = profileId });
            return Task.CompletedTask;
        }

        public Task DeleteProfileFeature(string feature, string name, string path, long timestamp)
        {
            _cloud.MarkFeatureAsDeleted(new ProfileEntry { ID = path }, timestamp);
            return Task.CompletedTask;
        }

        public Task<List<ProfileEntry>> GetProfileEntries()
        {
            return Task.FromResult(_cloud.GetProfileEntries());
        }

        /// <summary>Stores each entry with its value; a deletion marks that key and all below it.</summary>
        public Task UploadProfileEntries(List<ProfileEntry> entries)
        {
            foreach (var entry in entries)
            {
                if (entry.IsDeleted)
                {
                    _cloud.MarkFeatureAsDeleted(entry, entry.Timestamp);
                }
                else
                {
                    _cloud.AddProfileEntry(entry.ID, entry.Timestamp, entry.Value);
                }
            }

            return Task.CompletedTask;
        }
    }
}
