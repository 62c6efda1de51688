using IXVEVO.Omen.Core.Common;

namespace IXVEVO.Omen.Features.Services.Profiles.Common.GameProfile
{
    public class GameProfileStore
    {
        /// <summary>A user is signed in and the setting IsCloudSyncEnabled is on (a missing setting means on).</summary>
        public bool IsCloudSyncEnabled => !string.IsNullOrEmpty(new OCCAuthProvider().UserId)
            && new OmenCommandCenterRegistry().TryGetValueFromSettings("IsCloudSyncEnabled", out bool enabled, true) && enabled;
    }
}
