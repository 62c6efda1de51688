// Stand-in for the host process that loads the plug-in: its plug-in base, logging, constants,
// feature toggle and network state. Logging writes one console line per message.
using System;
using System.Net.NetworkInformation;
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Common.Extensions;

namespace IXVEVO.Omen.Core.Background.Basic
{
    public abstract class BaseEntry
    {
        public virtual bool Initial()
        {
            return true;
        }

        public virtual bool Dispose()
        {
            return true;
        }
    }
}

namespace IXVEVO.Omen.Core.Common.Extensions
{
    public static class LoggingExtensions
    {
        public static void LogInfo(this object source, string message)
        {
            Log("INFO", source.GetType().Name, message);
        }

        public static void LogError(this object source, string message)
        {
            Log("ERROR", source.GetType().Name, message);
        }

        internal static void Log(string level, string typeName, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {typeName}: {message}");
        }
    }
}

namespace IXVEVO.Omen.Core.Common
{
    public static class Constants
    {
        public const string FOREGROUND_APP_EXE_NAME = "IXVEVO.Omen.Foreground.exe";
        public const string OLS_APP_EXE_NAME = "IXVEVO.Omen.OLS.exe";
    }
}

namespace IXVEVO.Omen.Core.Utilities
{
    public static class CoreUtilitiesLogger
    {
        public static void LogInfo(string message)
        {
            LoggingExtensions.Log("INFO", nameof(CoreUtilitiesLogger), message);
        }
    }

    public class FeatureToggle
    {
        public static FeatureToggle Instance { get; } = new FeatureToggle();

        /// <summary>Setting EnableGameProfiles; a missing setting means on.</summary>
        public bool ShouldEnableGameProfiles()
        {
            return new OmenCommandCenterRegistry().TryGetValueFromSettings("EnableGameProfiles", out bool enabled, true) && enabled;
        }
    }

    public static class Networking
    {
        private static bool _isInternetAvailable = NetworkInterface.GetIsNetworkAvailable();

        public static event EventHandler NetworkStateChanged;

        /// <summary>Setting a new value is the host's network change: it raises NetworkStateChanged.</summary>
        public static bool IsInternetAvailable
        {
            get
            {
                return _isInternetAvailable;
            }
            set
            {
                if (_isInternetAvailable != value)
                {
                    _isInternetAvailable = value;
                    NetworkStateChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }
    }
}
