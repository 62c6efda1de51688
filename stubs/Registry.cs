// Stand-in for the Windows registry and the host's settings in it: a key is a folder under
// LocalApplicationData/IXVEVO/Registry (segments split at \ or /), a value is a file named after it
// holding its text. The settings are the values of SOFTWARE\IXVEVO\OMEN Ally\Settings.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using IXVEVO.Omen.Core.Common.Storage;

namespace IXVEVO.Omen.Core.Common.Storage
{
    public interface IStorage
    {
        bool IsExist(string key, string valueName);

        string GetValue(string key, string valueName);

        void SetValue(string key, string valueName, string value);

        void Delete(string key, string valueName);

        string[] GetValueNames(string key);

        string[] GetSubKeyNames(string key);
    }

    public class RegistryStorage : IStorage
    {
        private static readonly string _registryFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "IXVEVO", "Registry");
        private readonly string _rootKey;

        public RegistryStorage(string rootKey)
        {
            _rootKey = rootKey;
        }

        /// <summary>An empty valueName asks for the key itself.</summary>
        public bool IsExist(string key, string valueName)
        {
            return string.IsNullOrEmpty(valueName) ? Directory.Exists(PathOf(key, "")) : File.Exists(PathOf(key, valueName));
        }

        /// <summary>The value's text, or null when it is missing.</summary>
        public string GetValue(string key, string valueName)
        {
            var path = PathOf(key, valueName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void SetValue(string key, string valueName, string value)
        {
            Directory.CreateDirectory(PathOf(key, ""));
            File.WriteAllText(PathOf(key, valueName), value);
        }

        /// <summary>Deletes the value, or the key with all below it when valueName is empty or names a sub key; a missing one is left alone.</summary>
        public void Delete(string key, string valueName)
        {
            var path = PathOf(key, valueName);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public string[] GetValueNames(string key)
        {
            var path = PathOf(key, "");
            return Directory.Exists(path) ? Directory.GetFiles(path).Select(Path.GetFileName).ToArray() : new string[0];
        }

        public string[] GetSubKeyNames(string key)
        {
            var path = PathOf(key, "");
            return Directory.Exists(path) ? Directory.GetDirectories(path).Select(Path.GetFileName).ToArray() : new string[0];
        }

        private string PathOf(string key, string valueName)
        {
            var segments = (_rootKey + "\\" + key + "\\" + valueName).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return Path.Combine(_registryFolder, Path.Combine(segments));
        }
    }
}

namespace IXVEVO.Omen.Core.Common
{
    public interface IOmenCommandCenterRegistry
    {
        bool TryGetValueFromSettings<T>(string name, out T value, T defaultValue = default);

        bool TrySetValueToSettings<T>(string name, T value);
    }

    public class OmenCommandCenterRegistry : IOmenCommandCenterRegistry
    {
        private readonly IStorage _settings = new RegistryStorage("SOFTWARE\\IXVEVO\\OMEN Ally\\Settings");

        /// <summary>A missing value gives defaultValue and true; false only when the stored text can't be read as T.</summary>
        public bool TryGetValueFromSettings<T>(string name, out T value, T defaultValue = default)
        {
            value = defaultValue;
            var text = _settings.GetValue("", name);
            if (text == null)
            {
                return true;
            }

            try
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TrySetValueToSettings<T>(string name, T value)
        {
            _settings.SetValue("", name, Convert.ToString(value, CultureInfo.InvariantCulture));
            return true;
        }
    }
}
