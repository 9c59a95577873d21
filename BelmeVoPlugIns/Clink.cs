using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HidSharp;

namespace BelmeVo.PlugIns
{
    /// <summary>
    /// Values step by two from 2 to 14.
    /// </summary>
    public enum CommandSize
    {
        Quick = 2,
        Byte = 4,
        CmdByte = 6,
        CmdWord = 8,
        CmdBlock = 10,
        CmdProto = 12,
        Registers = 14
    }

    /// <summary>
    /// Read is 0 and Write is 1.
    /// </summary>
    public enum CommandType
    {
        Read = 0,
        Write = 1
    }

    /// <summary>
    /// Finds the vendor's USB HID bridges and the C-Link nodes behind them, and makes a node
    /// class for each one it knows.
    /// </summary>
    public class Clink : BackendPlugIn
    {
        public const int VendorId = 0x1B1C;
        public const int Channels = 8;

        // Product ids from the public USB ID list (usb.ids): 0x0C04 is the C-Link cooling node
        // bridge, 0x1C00 the controller for AX power supplies; HX and RM power supplies with a
        // USB port are 0x1C03 to 0x1C0D, as the Linux hwmon driver for them lists.
        private static readonly int[] cLinkBridges = { 0x0C04 };
        private static readonly int[] psuBridges = { 0x1C00, 0x1C03, 0x1C04, 0x1C05, 0x1C06, 0x1C07, 0x1C08, 0x1C09, 0x1C0A, 0x1C0B, 0x1C0C, 0x1C0D };

        // C-Link node ids (register 0x00) as public Linux tools for these coolers list them. A
        // node that answers with id 0 is in its boot loader.
        private static readonly Dictionary<byte, string> models = new Dictionary<byte, string>
        {
            { 0x00, "C-Link Recovery" },
            { 0x37, "Corsair H80" },
            { 0x3A, "Corsair H100" },
            { 0x3B, "Corsair H80i" },
            { 0x3C, "Corsair H100i" },
            { 0x3D, "Corsair Commander Mini Control" },
            { 0x40, "Corsair H100i GT" },
            { 0x41, "Corsair H110i GT" },
        };

        public override bool CheckForNewHardware()
        {
            bool found = false;
            foreach (HidDevice device in DeviceList.Local.GetHidDevices(VendorId))
            {
                if ((cLinkBridges.Contains(device.ProductID) || psuBridges.Contains(device.ProductID))
                    && !Device.BridgeExists(device.DevicePath))
                {
                    try
                    {
                        found |= AddBridge(new Hid(device), device.DevicePath);
                    }
                    catch (IOException e)
                    {
                        ConsoleTrace.TraceError("Cannot open " + device.DevicePath + ": " + e.Message);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Sets up one bridge: its device, then a node for the power supply behind a PMBus
        /// bridge, or for each C-Link channel that answers with a known id.
        /// </summary>
        public bool AddBridge(Hid hid, string path)
        {
            SimpleIO io = new SimpleIO(hid);
            bool psu = psuBridges.Contains(hid.Pid);
            Device bridge = Device.GetBridge(psu ? "PMBus Bridge" : "C-Link Bridge", path);
            bridge.Parameter["Path"] = path;
            bridge.AddCallback(this);

            if (psu)
            {
                Device node = bridge.CreateNode("PSU", 0, DeviceGroup.PSU);
                node.AddCallback(this, new PmbusNode(this, bridge, node, io, 0).Update);
                return true;
            }

            for (int channel = 0; channel < Channels; channel++)
            {
                Returns returns;
                if (!io.ReadWrite(out returns,
                    new Command(channel, CommandSize.CmdByte, 0x00),
                    new Command(channel, CommandSize.CmdWord, 0x01)))
                    continue;

                byte model = returns[0].Data[0];
                if (!models.ContainsKey(model))
                {
                    ConsoleTrace.TraceWarning("Unknown C-Link node " + model + " at channel " + channel);
                    continue;
                }
                int version = BitConverter.ToUInt16(returns[1].Data, 0);

                Device node = bridge.CreateNode(models[model], channel, DeviceGroup.Cooling);
                node.Parameter["NodeID"] = model;
                // Firmware word 0xABCC reads as A.B.CC.
                node.Version = String.Format("{0}.{1}.{2}", (version >> 12) & 0xF, (version >> 8) & 0xF, version & 0xFF);

                NodeBase nodeBase;
                if (model == 0x00)
                    nodeBase = new RecoveryNode(this, bridge, node, io, channel);
                else if (model == 0x37 || model == 0x3A)
                    nodeBase = new MantaNode(this, bridge, node, io, channel);
                else
                    nodeBase = new HydroNode(this, bridge, node, io, channel);
                node.AddCallback(this, nodeBase.Update);

                List<FirmwareVersion> images = Update.GetUpdateImages(model, version);
                if (images.Count > 0)
                {
                    FirmwareVersion newest = images.OrderByDescending(f => f.version).First();
                    RaiseUpdateEvent((notify, file, target) => ((NodeBase)target).UpdateNode(notify, new SRecord(file.Name, file.image)),
                        node.Name, newest, nodeBase);
                }
            }
            return true;
        }

        public override void HandleFrontendEvents(EventArgs e)
        {
            if (e.Update != null)
            {
                e.Update(e.Device, true);
            }
        }

        public class Update
        {
            /// <summary>
            /// The firmware images in the Firmware folder beside this plug-in for a node id that
            /// are newer than version. Files are named by id and version in hex, e.g.
            /// "3D_1006.s19" for id 0x3D, firmware 1.0.6.
            /// </summary>
            public static List<FirmwareVersion> GetUpdateImages(byte model, int version)
            {
                List<FirmwareVersion> images = new List<FirmwareVersion>();
                string folder = Path.Combine(Path.GetDirectoryName(typeof(Clink).Assembly.Location), "Firmware");
                if (!Directory.Exists(folder))
                    return images;

                foreach (string file in Directory.GetFiles(folder, model.ToString("X2") + "_*.s19"))
                {
                    int fileVersion;
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (int.TryParse(name.Substring(3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out fileVersion) && fileVersion > version)
                    {
                        images.Add(new FirmwareVersion(name, VendorId, model, fileVersion, File.ReadAllBytes(file)));
                    }
                }
                return images;
            }
        }
    }
}
