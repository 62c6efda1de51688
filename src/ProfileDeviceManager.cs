/*
 * Answers whether profile-capable accessories are present: a fixed list of accessory types decides
 * support, and the device model decides attachment. IsAttached requires both, while IsAnyAttached
 * relies on a separate supported-device list.
 */
using IXVEVO.Omen.Core.Common.Extensions;
using IXVEVO.Omen.Core.Background.Basic;
using IXVEVO.Omen.Core.Model.Device;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using IXVEVO.Omen.Core.UI.Common.Utilities;

namespace IXVEVO.Omen.Features.Services.Profiles.Background
{
	internal static class ProfileDeviceManager
	{
		private readonly static AccessoryType[] _devicesSupportProfile = { AccessoryType.Desktop, AccessoryType.DesksideDesktop, AccessoryType.DesksideBeetle, AccessoryType.DesksideCerberus, AccessoryType.DesksideFusion, AccessoryType.ThorDesktop, AccessoryType.ThorROG, AccessoryType.Titan, AccessoryType.Thor };
		/// <summary>
		/// Checks attachment through ProfileSupportedDeviceList, not through the
		/// _devicesSupportProfile array above.
		/// </summary>
		public static bool IsAnyAttached()
		{
			return ProfileSupportedDeviceList.IsProfileSupportedDeviceAttached();
		}

		/// <summary>
		/// Linear scan over the nine listed types, returning false for any type not in the array.
		/// </summary>
		public static bool Contain(AccessoryType dev)
		{
			foreach(var p in _devicesSupportProfile)
			{
				if (p == dev)
					return true;
			}
			return false; 
		}
		
		public static bool IsAttached(AccessoryType dev)
		{
			// Short-circuits, so the device model is queried only for listed types.
			return Contain(dev) && DeviceModel.Instance.IsAccessoryAttached(dev);
		}		
	}
}
