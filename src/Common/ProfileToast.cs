using System;
using Microsoft.Toolkit.Uwp.Notifications;

namespace IXVEVO.Omen.Features.Services.Profiles.Common.Uwp
{
    public static class ProfileToast
    {
        /// <summary>Tells the user which profile is now active; the toast's argument profileId names it.</summary>
        public static void Show(string profileId, string name, string iconPath)
        {
            var builder = new ToastContentBuilder().AddArgument("profileId", profileId).AddText(name);
            if (!string.IsNullOrEmpty(iconPath))
            {
                builder.AddAppLogoOverride(new Uri(iconPath, UriKind.RelativeOrAbsolute));
            }

            builder.Show();
        }
    }
}
