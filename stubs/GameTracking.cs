// Stand-in for the host's game list and foreground tracking: the OS foreground hook is
// ReportForegroundProcess, which matches the process to a tracked app by its exe file name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.Omen.Features.Services.Games.Common.GameList;

namespace IXVEVO.Omen.Features.Services.Games.Common.GameList
{
    public class App
    {
        public string FriendlyName { get; set; }
    }
}

namespace IXVEVO.Omen.Features.Services.Games.Common.GameTracking
{
    public class ForegroundProcess
    {
        public string ProcessName { get; set; }

        public string FullpathFile { get; set; }

        /// <summary>The tracked app of this exe, or null when the exe is not tracked.</summary>
        public App AppBeingTrack { get; set; }
    }

    public class ForegroundProcessChangedEventArgs : EventArgs
    {
        public ForegroundProcess New { get; set; }
    }

    public class AppTrackingManager
    {
        private readonly List<App> _trackedApps = new List<App>();
        private bool _isTracking;

        private event EventHandler<ForegroundProcessChangedEventArgs> ForegroundProcessChanged;

        public static AppTrackingManager Instance { get; } = new AppTrackingManager();

        public void AddAppForTracking(App app)
        {
            lock (_trackedApps)
            {
                _trackedApps.Add(app);
            }
        }

        public Task StartTracking()
        {
            _isTracking = true;
            return Task.CompletedTask;
        }

        /// <summary>Adds the handler once, however often it is subscribed.</summary>
        public void Subscribe(EventHandler<ForegroundProcessChangedEventArgs> handler)
        {
            ForegroundProcessChanged -= handler;
            ForegroundProcessChanged += handler;
        }

        public void Unsubscribe(EventHandler<ForegroundProcessChangedEventArgs> handler)
        {
            ForegroundProcessChanged -= handler;
        }

        /// <summary>The OS foreground hook: a process came to the foreground; reported once tracking started.</summary>
        public void ReportForegroundProcess(string fullPath)
        {
            if (!_isTracking)
            {
                return;
            }

            var exeName = fullPath.Split('\\', '/').Last();
            App app;
            lock (_trackedApps)
            {
                app = _trackedApps.FirstOrDefault(a => a.FriendlyName == exeName);
            }

            var process = new ForegroundProcess { ProcessName = Path.GetFileNameWithoutExtension(exeName), FullpathFile = fullPath, AppBeingTrack = app };
            ForegroundProcessChanged?.Invoke(this, new ForegroundProcessChangedEventArgs { New = process });
        }
    }
}
