/*
 * Connects the application to a USB power supply through the native UsbRobbins library.
 * CheckForNewHardware asks the library whether hardware is present and, the first time a bridge
 * appears, builds a tree of bridge, PSU node, and 12V current and fan devices, attaching a
 * callback at each level. The node callback asks the library to refresh its data, and the device
 * callbacks copy the current and RPM readings into their devices.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BelmeVo.PlugIns
{
    public class Robbins : BackendPlugIn
    {
        private readonly Random rnd = new Random();
        /// <summary>
        /// Copies the native 12V current reading into the device and returns true; if the native
        /// call reports failure, device.Value is left unchanged and false is returned.
        /// </summary>
        private bool currentUpdate(Device device, bool frontEndUpdate)
        {
            double tempValue = (double)device.Value;
            if (Pinvoke.get_current(out tempValue) == true)
            {
                device.Value = tempValue;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Works the same way as currentUpdate, but reads the fan RPM.
        /// </summary>
        private bool fanUpdate(Device device, bool frontEndUpdate)
        {
            double tempValue = (double)device.Value;
            if (Pinvoke.get_rpm(out tempValue) == true)
            {
                device.Value = tempValue;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Refreshes the native library's cached readings; it returns false whatever the outcome.
        /// </summary>
        private bool nodeUpdate(Device node, bool frontEndUpdate)
        {
            Pinvoke.update_data();

            return false;
        }


        /// <summary>
        /// Returns true only when the library reports hardware and the bridge is newly created, so
        /// later calls do not rebuild the device tree.
        /// </summary>
        public override bool CheckForNewHardware()
        {
            if (Pinvoke.check_for_new_hardware() != 0)
            {
                Device bridge = Device.GetBridge("RM USB Integrated Bridge", 0);
                if (bridge.IsNew)
                {
                    string version = Pinvoke.get_version();
                    bridge.Version = version;
                    bridge.AddCallback(this);

                    // The node is created under DeviceGroup.Robbins and then reassigned to the PSU
                    // group, matching its child devices.
                    Device psu = bridge.CreateNode("RM PSU", 0, DeviceGroup.Robbins);
                    psu.Version = version;
                    psu.Group = DeviceGroup.PSU;
                    psu.AddCallback(this, nodeUpdate);

                    Device psuCurr = psu.CreateDevice("RM PSU 12V Current", 0, DeviceType.Power, null);
                    // The group and callback are set only when CreateDevice actually returns a
                    // device.
                    if (psuCurr != null)
                    {
                        psuCurr.Group = DeviceGroup.PSU;
                        psuCurr.AddCallback(this, currentUpdate);
                    }


                    Device psuFan = psu.CreateDevice("RM PSU Fan", 0, DeviceType.Fan, null);
                    psuFan.Group = DeviceGroup.PSU;
                    psuFan.AddCallback(this, fanUpdate);


                    return true;
                }
            }

            return false;
        }

        public override void HandleFrontendEvents(EventArgs e)
        {
        }
        /// <summary>
        /// These are Cdecl imports from the native library; the bool returns use the default
        /// marshaling as a 4-byte Win32 BOOL.
        /// </summary>
        internal class Pinvoke
        {
            [DllImport("UsbRobbins.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool get_current(out double value);

            [DllImport("UsbRobbins.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool get_rpm(out double value);

            [DllImport("UsbRobbins.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern string get_version();

            [DllImport("UsbRobbins.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int check_for_new_hardware();

            [DllImport("UsbRobbins.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern void update_data();
        }
    }
}
