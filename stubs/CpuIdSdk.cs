// Stand-in for the system information SDK behind CpuId.pSDK, which cannot be had here. Only the
// three calls OpenHardware.cs makes. It lists this machine's display controllers from
// bus/pci under sysfs (device class bit 32, the bit OpenHardware tests for GPUs), named by their
// PCI vendor and device ids. sysfs is the directory SYSFS_ROOT names, /sys when it is unset.
using System.Collections.Generic;
using System.IO;

namespace CpuIdSdk
{
    public class SystemDevices
    {
        public const int CLASS_DISPLAY_ADAPTER = 32;

        private readonly List<string> names = new List<string>();

        public SystemDevices()
        {
            foreach (string dir in OpenHardwareMonitor.Hardware.SysFs.Directories(OpenHardwareMonitor.Hardware.SysFs.Path("bus", "pci", "devices")))
            {
                // PCI base class 0x03 is a display controller.
                if (File.ReadAllText(Path.Combine(dir, "class")).Trim().StartsWith("0x03"))
                {
                    names.Add("Display controller " + File.ReadAllText(Path.Combine(dir, "vendor")).Trim()
                        + ":" + File.ReadAllText(Path.Combine(dir, "device")).Trim());
                }
            }
        }

        public int GetNumberOfDevices()
        {
            return names.Count;
        }

        public int GetDeviceClass(int index)
        {
            return CLASS_DISPLAY_ADAPTER;
        }

        public string GetDeviceName(int index)
        {
            return names[index];
        }
    }
}
