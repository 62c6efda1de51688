using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IXVEVO.Omen.Features.Services.Profiles.Common.CloudProfiles.ProfileDatabase
{
    /// <summary>
    /// One profile key or value in the sync database; the id is its path relative to the user's
    /// profile storage. Value carries a value's text while it travels in a sync.
    /// </summary>
    public class ProfileEntry
    {
        public string ID { get; set; }

        public long Timestamp { get; set; }

        public bool IsDeleted { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// The local sync database, a JSON file loaded on first use and saved after each change.
    /// Ids are kept with \ as separator.
    /// </summary>
    public class ProfileDataRepository
    {
        internal static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "IXVEVO");
        private readonly object _locker = new object();
        private readonly string _file;
        private List<ProfileEntry> _entries;

        internal ProfileDataRepository(string file)
        {
            _file = file;
        }

        public static ProfileDataRepository Instance { get; } = new ProfileDataRepository(Path.Combine(DataFolder, "ProfileDatabase.json"));

        /// <summary>The path is present at timestamp; this replaces a deletion mark.</summary>
        public void AddProfileEntry(string path, long timestamp, string value = null)
        {
            var id = Normalize(path);
            Change(entries =>
            {
                entries.RemoveAll(e => e.ID == id);
                entries.Add(new ProfileEntry { ID = id, Timestamp = timestamp, Value = value });
            });
        }

        /// <summary>Marks the entry and all below it deleted at its timestamp, or now when it has none.</summary>
        public void MarkAsDeleted(ProfileEntry entry)
        {
            Mark(entry.ID, entry.Timestamp != 0 ? entry.Timestamp : DateTimeOffset.UtcNow.ToUnixTimeSeconds(), true);
        }

        public void MarkValueAsDeleted(ProfileEntry entry, long timestamp)
        {
            Mark(entry.ID, timestamp, false);
        }

        public void MarkFeatureAsDeleted(ProfileEntry entry, long timestamp)
        {
            Mark(entry.ID, timestamp, true);
        }

        /// <summary>Drops the sub key's entries and all below it.</summary>
        public void DeleteProfile(string subKey)
        {
            var id = Normalize(subKey);
            Change(entries => entries.RemoveAll(e => IsAtOrBelow(e.ID, id)));
        }

        public List<ProfileEntry> GetProfileEntries()
        {
            lock (_locker)
            {
                return Load().ToList();
            }
        }

        private void Mark(string path, long timestamp, bool withBelow)
        {
            var id = Normalize(path);
            Change(entries =>
            {
                if (!entries.Any(e => e.ID == id))
                {
                    entries.Add(new ProfileEntry { ID = id });
                }

                foreach (var entry in entries.Where(e => withBelow ? IsAtOrBelow(e.ID, id) : e.ID == id))
                {
                    entry.IsDeleted = true;
                    entry.Timestamp = timestamp;
                    entry.Value = null;
                }
            });
        }

        private void Change(Action<List<ProfileEntry>> change)
        {
            lock (_locker)
            {
                change(Load());
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonSerializer.Serialize(_entries));
            }
        }

        private List<ProfileEntry> Load()
        {
            return _entries ?? (_entries = File.Exists(_file) ? JsonSerializer.Deserialize<List<ProfileEntry>>(File.ReadAllText(_file)) : new List<ProfileEntry>());
        }

        private static bool IsAtOrBelow(string id, string key)
        {
            return id == key || id.StartsWith(key + "\\", StringComparison.Ordinal);
        }

        private static string Normalize(string path)
        {
            return path.Replace('/', '\\');
        }
    }
}
