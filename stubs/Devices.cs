// Stand-in for the host's device layer: the window hook that receives the OS device message,
// the device model that knows what is attached, and the supported-device list.
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Omen.Core.Model.Device;
using IXVEVO.Omen.Core.Model.Device.IPC;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;

namespace IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums
{
    public enum AccessoryType
    {
        Desktop,
        DesksideDesktop,
        DesksideBeetle,
        DesksideCerberus,
        DesksideFusion,
        ThorDesktop,
        ThorROG,
        Titan,
        Thor,
    }
}

namespace IXVEVO.Omen.Core.Model.Device.IPC
{
    public class DeviceChangeEventObject
    {
        public bool? IsConnected { get; set; }

        public AccessoryType Type { get; set; }
    }
}

namespace IXVEVO.Omen.Core.Model.Device
{
    public class DeviceModel
    {
        private readonly HashSet<AccessoryType> _attached = new HashSet<AccessoryType>();

        public static DeviceModel Instance { get; } = new DeviceModel();

        public bool IsAccessoryAttached(AccessoryType type)
        {
            lock (_attached)
            {
                return _attached.Contains(type);
            }
        }

        internal void OnDeviceChanged(DeviceChangeEventObject device)
        {
            lock (_attached)
            {
                if (device.IsConnected == true)
                {
                    _attached.Add(device.Type);
                }
                else if (device.IsConnected == false)
                {
                    _attached.Remove(device.Type);
                }
            }
        }
    }
}

namespace IXVEVO.Omen.Core.UI.Common.Interfaces
{
    public class OmenHwndSourceHook
    {
        private Action<DeviceChangeEventObject> _deviceChanged;

        public static OmenHwndSourceHook Instance { get; } = new OmenHwndSourceHook();

        public void RegisterDeviceChangeEvent(Action<DeviceChangeEventObject> handler)
        {
            _deviceChanged += handler;
        }

        /// <summary>The OS device message: the device model learns of it, then the registered handlers.</summary>
        public void RaiseDeviceChange(DeviceChangeEventObject device)
        {
            DeviceModel.Instance.OnDeviceChanged(device);
            _deviceChanged?.Invoke(device);
        }
    }
}

namespace IXVEVO.Omen.Core.UI.Common.Utilities
{
    public static class ProfileSupportedDeviceList
    {
        public static bool IsProfileSupportedDeviceAttached()
        {
            return Enum.GetValues<AccessoryType>().Any(DeviceModel.Instance.IsAccessoryAttached);
        }
    }
}
