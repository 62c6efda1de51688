/*
 * Syncs the local database with the cloud copy when cloud sync is enabled. A static semaphore
 * keeps one sync running at a time in the process. Local entries newer than the cloud's are
 * uploaded along with the value currently in profile storage. The cloud list is then read again,
 * and entries newer than the local ones are applied to storage and to the local database. Each id
 * is split at its last backslash into a storage key and a value name, and any failure is logged
 * and ends the sync, with the lock released in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Common.Extensions;
using IXVEVO.Omen.Features.Services.Profiles.Common.CloudProfiles.ProfileDatabase;
using IXVEVO.Omen.Features.Services.Profiles.Common.CloudService;
using IXVEVO.Omen.Features.Services.Profiles.Common.GameProfile;
using IXVEVO.Omen.Features.Services.Profiles.Common.Storage;

namespace IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService
{
    /// <summary>
    /// The trigger is only logged by the sync; over the pipe it arrives by name and is parsed with
    /// Enum.Parse.
    /// </summary>
    public enum ProfileSyncTrigger
    {
        Background,
        SubKeyDeleted,
        ValueDeleted,
        MacroChanged,
        DeviceConnected,
    }

    public class ProfileSyncParams
    {
        public ProfileSyncTrigger Trigger { get; set; }

        public string Data { get; set; }
    }

    public interface IProfileSync
    {
        Task SyncProfiles(ProfileSyncTrigger trigger, string data = null);
    }

    /// <summary>
    /// Two-way sync between the local database and the cloud: for each entry the newer side wins,
    /// values travel with their text and deletions as deletions. One sync runs at a time.
    /// </summary>
    public class ProfileSync : IProfileSync
    {
        /// <summary>
        /// Static, so every ProfileSync instance shares the same single slot.
        /// </summary>
        private static readonly SemaphoreSlim _syncLocker = new SemaphoreSlim(1, 1);

        public async Task SyncProfiles(ProfileSyncTrigger trigger, string data = null)
        {
            // Checked before waiting for the lock, so a disabled sync returns at once without
            // blocking on a running one.
            if (!new GameProfileStore().IsCloudSyncEnabled)
            {
                this.LogInfo($"Cloud sync is off, no sync for {trigger}");
                return;
            }

            await _syncLocker.WaitAsync();
            try
            {
                this.LogInfo($"Syncing profiles, trigger: {trigger}, data: {data}");
                var cloudApi = new ProfileCloudApi(new OCCAuthProvider(), new OCCCommonStore());
                var storage = ProfileFactory.CreateCloudProfileStorage(string.Empty);
                var repository = ProfileDataRepository.Instance;
                // ToDictionary throws on duplicate ids; the repository's own changes keep ids
                // unique.
                var local = repository.GetProfileEntries().ToDictionary(e => e.ID);
                var cloud = (await cloudApi.GetProfileEntries()).ToDictionary(e => e.ID);

                // The value is read from profile storage at upload time, not from the database,
                // and deletions carry no value. Example: local "P1\Name" at 20 against cloud
                // "P1\Name" at 10 is uploaded with storage's value at key "P1", name "Name".
                await cloudApi.UploadProfileEntries(local.Values
                    .Where(e => IsNewer(e, cloud))
                    .Select(e => new ProfileEntry { ID = e.ID, Timestamp = e.Timestamp, IsDeleted = e.IsDeleted, Value = e.IsDeleted ? null : storage.GetValue(KeyOf(e.ID), NameOf(e.ID)) })
                    .ToList());

                // Read again after the upload, so that deletions sent up also cover what lies below them.
                foreach (var entry in (await cloudApi.GetProfileEntries()).Where(e => IsNewer(e, local)))
                {
                    if (entry.IsDeleted)
                    {
                        // Deletion removes the value from storage, then MarkAsDeleted marks that
                        // id and everything below it locally, using the cloud's timestamp.
                        storage.Delete(KeyOf(entry.ID), NameOf(entry.ID));
                        repository.MarkAsDeleted(entry);
                    }
                    else
                    {
                        // Without a value only the database entry changes and storage is left as
                        // it is.
                        if (entry.Value != null)
                        {
                            storage.SetValue(KeyOf(entry.ID), NameOf(entry.ID), entry.Value);
                        }

                        // The cloud's timestamp is stored locally, so neither side counts as newer
                        // for this id in the next sync.
                        repository.AddProfileEntry(entry.ID, entry.Timestamp);
                    }
                }

                this.LogInfo($"Profile sync done, trigger: {trigger}");
            }
            catch (Exception ex)
            {
                // Changes already uploaded or applied stay in place; the next sync compares the
                // two sides again.
                this.LogError("Profile sync failed: " + ex.Message);
            }
            finally
            {
                _syncLocker.Release();
            }
        }

        private static bool IsNewer(ProfileEntry entry, Dictionary<string, ProfileEntry> other)
        {
            // Missing on the other side counts as newer, and equal timestamps count as not newer
            // on both sides, so that entry is left alone.
            return !other.TryGetValue(entry.ID, out var theirs) || theirs.Timestamp < entry.Timestamp;
        }

        private static string KeyOf(string id)
        {
            // "P1\Macros\M1" gives "P1\Macros"; with no backslash, LastIndexOf gives -1, Math.Max
            // turns it into 0, and the key is "", the storage root.
            return id.Substring(0, Math.Max(id.LastIndexOf('\\'), 0));
        }

        private static string NameOf(string id)
        {
            // "P1\Macros\M1" gives "M1"; with no backslash, -1 + 1 = 0, so the whole id is the
            // name.
            return id.Substring(id.LastIndexOf('\\') + 1);
        }
    }
}
