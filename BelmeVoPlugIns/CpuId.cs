using CpuIdSdk;

namespace BelmeVo.PlugIns
{
    /// <summary>
    /// CPU and GPU sensors, read by OpenHardware on its own thread; each device's callback reports
    /// the change that thread marked.
    /// </summary>
    public class CpuId : BackendPlugIn
    {
        public static SystemDevices pSDK = new SystemDevices();

        private OpenHardware openHardware;

        public override bool CheckForNewHardware()
        {
            if (openHardware != null)
            {
                return false;
            }

            Device bridge = Device.GetBridge("System Sensors");
            bridge.AddCallback(this);
            openHardware = new OpenHardware(this, bridge);
            return true;
        }

        /// <summary>
        /// True once after the sensor thread changed the device (UpToDate = false).
        /// </summary>
        public bool updateOhmDevice(Device device, bool frontEndUpdate)
        {
            bool changed = !device.UpToDate;
            device.UpToDate = true;
            return changed;
        }

        public override void HandleFrontendEvents(EventArgs e)
        {
        }
    }
}
