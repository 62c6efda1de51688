// Stand-in for the Windows-only part of Microsoft.Toolkit.Uwp.Notifications: the package's build
// for this platform has no Show(), so the toast's XML goes to the log.
using IXVEVO.Omen.Core.Common.Extensions;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public static class ToastContentBuilderExtensions
    {
        public static void Show(this ToastContentBuilder builder)
        {
            builder.LogInfo("Toast: " + builder.GetToastContent().GetContent());
        }
    }
}
