// Stand-in for the Plugin.DeviceInfo package (Xam.Plugin.DeviceInfo), which no registry here serves:
// the phone's device id, taken from ALVENEX_DEVICE_ID, else one fixed id.
using System;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static StandInDevice Current { get; } = new StandInDevice();
    }

    public class StandInDevice
    {
        public const string FixedId = "alvenex-device-0001";

        public string Id
        {
            get { return Environment.GetEnvironmentVariable("ALVENEX_DEVICE_ID") ?? FixedId; }
        }
    }
}
