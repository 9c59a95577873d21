/*
 * Polls a power supply over its command channel and turns the readings into child devices of a
 * node. Update runs once for a new node: it reads the model name, looks up how many separate 12V
 * rails that model has, and creates fan, temperature, main-power and rail devices, each with its
 * own update callback. Every callback takes updateLock while it selects a page with SetPage and
 * then reads or writes registers through DataRead and DataWrite, which go through
 * SimpleIO.ReadWrite on this node's channel. Results are stored in device values and parameters,
 * and each callback returns whether any of them changed.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;

using Output = System.Collections.Generic.KeyValuePair<string, BelmeVo.TextObject>;
using Outputs = System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, BelmeVo.TextObject>>;

namespace BelmeVo.PlugIns
{
    public class PmbusNode : NodeBase
    {
        /// <summary>
        /// Held across each page selection and the register accesses that follow it, so one
        /// callback cannot switch the page while another is still reading on the old one.
        /// </summary>
        object updateLock = new object();
        /// <summary>
        /// 12V rail voltage shared by all PCIe-style rail devices on this node: only the rail on
        /// 12V page 0 reads it, and the others report the last value read. It starts at 12 rather
        /// than 0, so ReadLinear takes its retrying path.
        /// </summary>
        double volts12 = 12;

        public PmbusNode(BackendPlugIn root, Device bridge, Device node, SimpleIO io, int channel)
            : base(root, bridge, node, io, channel)
        {
        }

        /// <summary>
        /// Internal rail names in 12V-page order, so index i is the rail on 12V page i. The longer
        /// table adds two entries, which moves the last two rails to indices 10 and 11 instead of 8
        /// and 9.
        /// </summary>
        static string[] rail12v = { "PciE1", "PciE2", "PciE3", "PciE4", "PciE5", "PciE6", "PciE7", "PciE8", "Atx12V ", "Sata12V" };
        static string[] rail12v_ax1500 = { "PciE1", "PciE2", "PciE3", "PciE4", "PciE5", "PciE6", "PciE7", "PciE8", "PciE9", "PciE10", "Atx12V ", "Sata12V" };
        static string[] rail_Xv = { "Psu5V", "Psu33V" };

        /// <summary>
        /// Display names, parallel by index to the internal name tables above.
        /// </summary>
        static string[] rail12v_names = { "PCIe 1", "PCIe 2", "PCIe 3", "PCIe 4", "PCIe 5", "PCIe 6", "PCIe 7", "PCIe 8", "24 PIN ATX  12V", "PERIPHERAL 12V" };
        static string[] rail12v_names_ax1500 = { "PCIe 1", "PCIe 2", "PCIe 3", "PCIe 4", "PCIe 5", "PCIe 6", "PCIe 7", "PCIe 8", "PCIe 9", "PCIe 10", "24 PIN ATX  12V", "PERIPHERAL 12V" };
        static string[] rail_Xv_names = { "PSU 5V", "PSU 3.3V" };

        static Stopwatch sw = new Stopwatch();

        /// <summary>
        /// Maps the model name read from register 0x9a to its number of separately monitored PCIe
        /// rails. A value of 0 means no separate 12V rails, and such a model gets a single 12V aux
        /// device instead. A name not listed here makes Update remove the node.
        /// </summary>
        static readonly Dictionary<string, int> ax_psus =
            new Dictionary<string, int> {
                { "AX1500i", 10 },
                { "AX1200i", 8 },
                { "AX860i", 6 },
                { "AX760i", 6 },
                { "HX1200i", 0 },
                { "HX1000i", 0 },
                { "HX850i", 0 },
                { "HX750i", 0 },
                { "HX650i", 0 },
                { "HX550i", 0 },
                { "RM1000i", 0 },
                { "RM850i", 0 },
                { "RM750i", 0 },
                { "RM650i", 0 },
                { "RM550i", 0 },
            };

        /// <summary>
        /// C runtime byte comparison used by WriteVerify; it returns 0 when the first count bytes
        /// are equal.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcmp", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp(byte[] b1, byte[] b2, long count);

        /// <summary>
        /// Stores value under name and returns true when the key was absent or the stored value
        /// differs by TextObject's != operator, so callers can OR the results into one changed
        /// flag.
        /// </summary>
        private bool updateParameter(Device d, string name, TextObject value)
        {
            bool flag = !d.Parameter.ContainsKey(name) || d.Parameter[name] != value;
            d.Parameter[name] = value;
            return flag;
        }

        //==================================================================
        // Temps
        //==================================================================
        private bool UpdateTemp(Device temp, bool frontEndUpdate)
        {
            byte[] rawval;

            lock (updateLock)
            {
                // Two-byte reading converted by Linear.ToFloat; a null result from DataRead leaves
                // the device value untouched and reports no change.
                rawval = DataRead(0x8e, 2);
            }
            if (rawval != null)
            {
                double conval = Linear.ToFloat(rawval, 0);
                bool changed = temp.Value != conval;

                temp.Value = conval;
                return changed;
            }
            return false;
        }

        //==================================================================
        // Fans
        //==================================================================
        private bool UpdateFan(Device device, bool frontEndUpdate)
        {
            byte[] rawval;

            // These defaults, control 0 and duty 0, are what gets sent on a front-end update when
            // the mode is not Pwm.
            byte ctrl = 0;
            byte pwmval = 0;

            if (frontEndUpdate)
            {
                if ((device.Mode) == FanMode.Pwm)
                {
                    ctrl = 1;

                    // The target duty is clamped to 20..100 before it is sent; for example 5
                    // becomes 20 and 130 becomes 100.
                    int p = (int)device.Parameter["TargetPwm"];
                    if (p < 20) p = 20;
                    else if (p > 100) p = 100;

                    pwmval = (byte)p;
                }
            }

            lock (updateLock)
            {
                if (frontEndUpdate)
                {
                    // Writes happen only on front-end updates, before the speed read and under the
                    // same lock.
                    DataWrite(0xf0, new byte[] { ctrl });
                    DataWrite(0x3b, new byte[] { pwmval });
                }

                rawval = DataRead(0x90, 2);
            }

            if (rawval != null)
            {
                double conval = Linear.ToFloat(rawval, 0);
                bool changed = device.Value != conval;

                device.Value = conval;

                // MaxRpm keeps the highest speed seen. Both sides are truncated to int, so a
                // reading of 1500.7 against a stored 1500 does not replace it.
                if ((int)device.Value > (int)device.Parameter["MaxRpm"])
                    device.Parameter["MaxRpm"] = conval;

                return changed;
            }
            return false;
        }

        //-------------------------------------------------
        // PCIe power
        //-------------------------------------------------
        private bool UpdatePciePower(Device pcieDevice, bool frontEndUpdate)
        {
            byte[] limitraw = null;

            bool changed = false;
            bool limitwasfound;
            // The device value holds the rail's channel plus one (see new_power_device), so the
            // rail's 12V page index is one less.
            int subdevicenum = (int)pcieDevice.Value - 1;
            double limit;
            // Previous values seed ReadLinear: a fresh device still holding 0 takes its first read
            // once, and later reads may be retried.
            double current = (double)pcieDevice.Parameter["Current"];

            lock (updateLock)
            {
                // Main page 0 first, then this rail's 12V page.
                if (!SetPage(0, subdevicenum))
                    return false;

                // Only the rail on page 0 refreshes the shared volts12; the other rails reuse it,
                // so their reported voltage depends on page 0's callback having run.
                if (subdevicenum == 0)
                {
                    if (!ReadLinear(0x8b, ref volts12))
                        return false;
                }

                if (!ReadLinear(0xe8, ref current))
                    return false;

                // A new device with no data yet reads its current limit once. After that the limit
                // is never read again and is only written, from the parameters, on front-end
                // updates.
                if (pcieDevice.IsNew && (!pcieDevice.HasData))
                {
                    limitraw = DataRead(0xea, 2);
                }
                else
                {
                    if (frontEndUpdate)
                    {
                        if (!SetPage(0, subdevicenum))
                            return false;

                        if (!WriteLinear(0xea, (double)pcieDevice.Parameter["CurrentLimit"]))
                            return false;

                        // Writes 1 or 0 from OCPEnabled and checks it by reading back after a 300
                        // ms pause; any failure returns before the parameters below are updated.
                        if (!WriteVerify(0xec, (bool)pcieDevice.Parameter["OCPEnabled"] ? 1 : 0, 300))
                            return false;
                    }
                }
            }

            changed |= updateParameter(pcieDevice, "Voltage", volts12);
            changed |= updateParameter(pcieDevice, "Current", current);
            
            limitwasfound = false;
            limit = 0;

            // Limit decoding: 0xFFFF means no limit and becomes 40 with OCP off, values above 40
            // are clamped to 40 with OCP off, negative values become 0, and any value up to 40
            // counts as OCP on. For example a decoded 25 stores 25 and true, and a decoded 55
            // stores 40 and false.
            if (limitraw != null)
            {
                if (limitraw[0] == 0xff && limitraw[1] == 0xff)
                {
                    limit = 40;
                    limitwasfound = false;
                }
                else
                {
                    limit = Linear.ToFloat(limitraw, 0);
                    if (limit < 0) limit = 0;

                    if (limit > 40)
                    {
                        limit = 40;
                        limitwasfound = false;
                    }
                    else
                    {
                        limitwasfound = true;
                    }
                }
            
                changed |= updateParameter(pcieDevice, "CurrentLimit", limit);
                changed |= updateParameter(pcieDevice, "OCPEnabled", limitwasfound);
            }

            // Set even when no limit was read, so the limit read happens only on the first call
            // for a new device.
            pcieDevice.HasData = true;
            return changed;
        }

        //-------------------------------------------------
        // Aux power
        //-------------------------------------------------
        private bool UpdateAuxPower(Device auxDevice, bool frontEndUpdate)
        {
            bool changed = false;

            double power = (double)auxDevice.Parameter["Power"];
            double current = (double)auxDevice.Parameter["Current"];
            double voltage = (double)auxDevice.Parameter["Voltage"];

            lock (updateLock)
            {
                // The device value is used as the main page with no 12V page. The 5V and 3.3V
                // rails (channels 0 and 1) therefore land on pages 1 and 2, and the single 12V
                // device (channel -1) lands on page 0.
                if (!SetPage((int)(auxDevice.Value), -1))
                    return false;

                if (!ReadLinear(0x96, ref power))
                    return false;

                if (!ReadLinear(0x8b, ref voltage))
                    return false;

                if (!ReadLinear(0x8c, ref current))
                    return false;
            }

            // Averages the reported power with V×I; for example 50 W reported at 12 V and 4 A
            // gives (50 + 48) / 2 = 49 W.
            power = (power + current * voltage) / 2;

            changed |= updateParameter(auxDevice, "Voltage", voltage);
            changed |= updateParameter(auxDevice, "Current", current);
            changed |= updateParameter(auxDevice, "Power", power);

            return changed;
        }

        // low level reads and writes

        private bool DataWrite(int _register, byte[] send_data)
        {
            Returns returns = null;

            // retry up to 10 times
            
            int retries = 10;
            bool success = false;
            // Sends the write command again until ReadWrite succeeds or ten attempts have been
            // made.
            while (!success)
            {
                success = io.ReadWrite(out returns,
                new Command(channel,
                                   _register,
                                   send_data));
                retries--;
                if (retries <= 0)
                    break;

            }
            
            if (!success)
                return false;

            // A transfer that succeeded still counts as a failed write unless the first two reply
            // bytes are 0xac and 0xe1.
            return
                (returns != null) &&
                (returns[0].Data != null) &&
                (returns[0].Data[0] == 0xac) &&
                (returns[0].Data[1] == 0xe1);
        }

        private byte[] DataRead(int _register, int _length)
        {
            Returns returns = null;
            // retry up to 10 times
            int retries = 10;
            bool success = false;
            while (!success)
            {
                // Block read of _length bytes, retried up to ten times in the same way as
                // DataWrite.
                success = io.ReadWrite(out returns,
                new Command(channel,
                                   CommandSize.CmdBlock,
                                   _register,
                                   _length));
                retries--;
                if (retries <= 0)
                    break;

            }
            if (!success)
                return null;


            if (returns == null)
                return null;

            // Only the first return is used because a single command was sent; ReadWrite has
            // already rejected a nonzero status or empty data.
            return returns[0].Data;
        }

        //-------------------------------------------------
        // Write and verify.  
        //-------------------------------------------------
        public bool WriteVerify(int register, int _data, int delay = -1)
        {
            // Only the low byte of _data is sent; for example 0x1E7 goes out as 0xE7.
            byte[] senddata = { (byte)_data };
            int datalen = senddata.Length;

            //--------------------------------
            // Try writing this 5 times
            //--------------------------------
            for (int retries = 0; retries < 5; retries++)
            {
                // The write's own result is ignored, and success is judged only by reading the
                // register back.
                DataWrite(register, senddata);

                if (delay >= 0)
                    Thread.Sleep(delay);

                byte[] rawdata = DataRead(register, senddata.Length);

                // Succeeds when the read-back has the same length and bytes. Otherwise it waits
                // 100 ms and tries again, for up to five rounds, then logs a warning.
                if (rawdata != null)
                    if (rawdata.Length == datalen)
                        if (memcmp(rawdata, senddata, rawdata.Length) == 0)
                            // if the lengths and data match
                            return true;

                Thread.Sleep(100);
            }
            ConsoleTrace.TraceWarning("Unable to write/verify to register " + register);
            return false;
        }

        //-------------------------------------------------
        // Set pages on PSU
        //-------------------------------------------------
        private bool SetPage(int page_main, int page_12v = -1)
        {
            // The main page is always written and verified. The 12V page is written only when
            // page_12v is 0 or more, so -1 leaves it unchanged.
            if (!WriteVerify(0x00, page_main))
                return false;

            if (page_12v >= 0)
                if (!WriteVerify(0xE7, page_12v))
                    return false;

            return true;
        }

        //-------------------------------------------------
        // For most of the registers, a retry is required, 
        // either because the device is slow, or because 
        // it's a variable length string
        //-------------------------------------------------
        private bool ReadLinear(int register, ref double value)
        {
            byte[] rawval = null;

            // With a zero starting value the first read is taken as is; a failed read gives 0 and
            // reports failure.
            if (value == 0)
            {
                rawval = DataRead(register, 2);
                value = Linear.ToFloat(rawval);
                return (rawval != null);
            }
            // With a nonzero starting value, up to two reads are made, stopping at the first
            // positive result and pausing 50 ms after a zero or negative one. value keeps the last
            // successful read, and the result tells whether the final read returned data.
            for (int j = 0; j < 2; j++)
            {
                rawval = DataRead(register, 2);
                if (rawval != null)
                {
                    value = Linear.ToFloat(rawval, 0);
                    if (value > 0)
                        break;
                    else
                        Thread.Sleep(50);
                }
            }
            return (rawval != null);
        }

        public bool WriteLinear(int register, double value)
        {
            return DataWrite(register, Linear.FromFloat(value));
        }

        //Reads a 1, 2 or 4-byte integer value from the given register
        private int ReadInteger(int _register, int _length)
        {
            byte[] rawval = null;
            int intval = 0;
            // Up to two reads, stopping on the first nonzero value. Two bytes are read as a signed
            // Int16 and four as an Int32, both in machine byte order, and any other length takes
            // the first byte. The result is 0 both for a real zero and when both reads fail.
            for (int j = 0; j < 2; j++)
            {
                rawval = DataRead(_register, _length);
                if (rawval != null)
                {
                    switch (_length)
                    {
                        default:
                            intval = rawval[0];
                            break;
                        case 0x02:
                            intval = BitConverter.ToInt16(rawval, 0);
                            break;
                        case 0x04:
                            intval = BitConverter.ToInt32(rawval, 0);
                            break;
                    }

                    if (intval != 0)
                        break;
                }
            }
            return intval;
        }

        // for the string devices we check to see if the device string begins with A, H or R
        // because the first digit of the AX, HX or RM devices is A, H or R, and
        // the retries are only required for these devices


        public string StringRead(int _register, int _length)
        {
            byte[] rawval = DataRead(_register, _length);
            // A second read is made when the first fails or does not start with 'A', 'H' or 'R',
            // and the second result is kept whatever it is.
            if (rawval == null || (rawval[0] != 'A' && rawval[0] != 'H' && rawval[0] != 'R'))
                rawval = DataRead(_register, _length);

            if (rawval == null)
                return "Unknown AX PSU"; // not much to do here, this normally works
            // Trailing NUL padding is removed first, then surrounding whitespace, so a name
            // returned as "ABC " followed by NULs becomes "ABC" and can match a dictionary key.
            string name = (new UTF8Encoding()).GetString(rawval).TrimEnd(((char)0)).Trim();

            // this is rather messy, but this way old AX firmwares
            // (which would return 'AX760i ' with a space) are normalised

            return name;
        }

        //==================================================================
        // Mains power
        //==================================================================
        private bool UpdateMainsPower(Device mainsDevice, bool frontEndUpdate)
        {
            bool changed = false;

            int cableval = 0;
            int doocp = 0;

            // Previous parameter values seed the reads, so ReadLinear retries only once a nonzero
            // value has been stored.
            double inputPower = (double)mainsDevice.Parameter["PowerIn"];
            double current = (double)mainsDevice.Parameter["Current"];
            double acrms = (double)mainsDevice.Parameter["Voltage"];
            double outpower = (double)mainsDevice.Parameter["PowerOut"];
            var psuname = (string)mainsDevice.Parameter["PsuName"];

            // AX1500 supports reading and writing the cable setting

            bool supportsCableSetting = psuname.ToUpperInvariant().StartsWith("AX1500");

            // specific registers
            bool isHXorRM = psuname.ToUpperInvariant().StartsWith("HX") || psuname.ToUpperInvariant().StartsWith("RM");

            lock (updateLock)
            {
                if (!SetPage(0, -1))
                    return false;

                // Input power and input current are read only for models outside the HX and RM
                // prefixes; for those, current is derived after the lock is released.
                if (!isHXorRM)
                {
                    if (!ReadLinear(0x97, ref inputPower))
                        return false;

                    if (!ReadLinear(0x89, ref current))
                        return false;
                }
                else if (frontEndUpdate)
                {
                    // DisableOCP is written only when the parameter exists, and a failed write
                    // aborts the update.
                    if (mainsDevice.Parameter.ContainsKey("DisableOCP"))
                    {
                        doocp = (int)mainsDevice.Parameter["DisableOCP"];
                        if (!DataWrite(0xd8, new byte[] { (byte)doocp }))
                            return false;
                    }

                    if (mainsDevice.Parameter.ContainsKey("ResetToDefaults"))
                    {
                        // The reset is sent only for the value 1234. The parameter is cleared to 0
                        // before the write, so a later front-end update does not send it again.
                        if (mainsDevice.Parameter["ResetToDefaults"] == 1234)
                        {
                            mainsDevice.Parameter["ResetToDefaults"] = 0;

                            if (!DataWrite(0xdd, new byte[] { 0x01 }))
                                return false;
                        }
                    }
                }
                else
                {
                    // Background updates read the setting back. A zero result, which is also what
                    // failed reads give, aborts the whole update.
                    doocp = ReadInteger(0xd8, 1);
                    if (doocp == 0)
                        return false;
                    mainsDevice.Parameter["DisableOCP"] = doocp;
                }

                if (!ReadLinear(0x88, ref acrms))
                    return false;

                if (!ReadLinear(0xee, ref outpower))
                    return false;

                // For the cable setting, the front end sends 0 for "15A" and 1 for anything else
                // without checking the write; otherwise the setting is read back.
                if (supportsCableSetting)
                {
                    if (frontEndUpdate)
                    {
                        cableval = (mainsDevice.Parameter["AcCableSetting"] == "15A" ? 0 : 1);
                        DataWrite(0xf2, new byte[] { (byte)cableval });
                    }
                    else
                    {
                        cableval = ReadInteger(0xf2, 1);
                    }
                }
            }

            // On the HX/RM path current = output power / AC voltage; for example 600 W at 230 V
            // gives about 2.61 A. Other models average the measured input power with V×I; for
            // example 500 W reported with 2.1 A at 230 V gives (500 + 483) / 2 = 491.5 W.
            if (isHXorRM)
            {
                // HX and RM PSUs only have output registers
                current = outpower / acrms;
            }
            else
            {
                inputPower = (inputPower + current * acrms) / 2;
            }

            // Interpolate may rewrite outpower and inputPower through ref, and it returns the
            // efficiency stored below.
            var eff = PowerCurves.Interpolate(ref outpower, ref inputPower, acrms, psuname);


            changed |= updateParameter(mainsDevice, "Voltage", acrms);
            changed |= updateParameter(mainsDevice, "Current", current);
            changed |= updateParameter(mainsDevice, "PowerIn", inputPower);
            changed |= updateParameter(mainsDevice, "PowerOut", outpower);
            changed |= updateParameter(mainsDevice, "Efficiency", eff);
            // cableval stays 0 for models without the cable setting, so they always report "15A".
            changed |= updateParameter(mainsDevice, "AcCableSetting", (cableval == 0 ? "15A" : "20A"));

            return changed;
        }


        //==================================================================
        // Factory functions
        //==================================================================
        private Device new_pmbusfan_device(Device node)
        {
            // The fan starts with MaxRpm 0, so its first successful speed read becomes the
            // recorded maximum.
            return node.CreateDevice(
                    node.Name + " Fan",
                    0,
                    DeviceType.Fan,
                    new ParameterList {
                {"Mode"    ,(int)(FanMode.Default)},
                {"MaxRpm"  ,0.0},
                {"TargetPwm",0.0},
            });
        }

        private Device new_temp_device(Device node)
        {
            return node.CreateDevice(
                    node.Name + " Temp",
                    0,
                    DeviceType.Temp);
        }

        private Device new_power_device(Device node, int Channel, string originalName, string properName)
        {
            // The name is built from the node name and the display name, then "PSU" is removed and
            // double spaces are collapsed once. For node N and "PSU 5V" this gives "N PSU 5V",
            // then "N  5V", then "N 5V".
            properName = node.Name + " " + properName;
            properName = properName.Replace("PSU", "");
            properName = properName.Replace("  ", " ");

            var dev = (
                node.CreateDevice(
                    properName,
                    Channel,
                    DeviceType.Power,
                    new ParameterList {
                {"PsuName",node.Name},
                {"Voltage",0.0},
                {"Current",0.0},
                {"OriginalName",originalName}
            })
            );
            // Stores channel+1 as the device value; the aux updater uses it as the main page and
            // the PCIe updater, less one, as the 12V page.
            dev.Value = (Channel + 1);

            return dev;
        }

        // exported functions

        public override string UpdateNode(Action<int, string> notifyPercentDone, SRecord image)
        {
            // Always returns this message; no image is written.
            return "Cannot update PMBus.";
        }

        //==================================================================
        // Main entry
        //==================================================================
        public override bool Update(Device node, bool frontEndUpdate)
        {
            // Devices are created only on the first call for a new node, and any later call
            // returns false without reading anything.
            if (node.IsNew)
            {
                // Get device type
                int device_type;
                try
                {
                    // Seven bytes from register 0x9a give the model name, which is used as the
                    // ax_psus key.
                    node.Name = StringRead(0x9a, 7);
                    device_type = ax_psus[node.Name];
                }
                catch (KeyNotFoundException)
                {
                    // An unknown name removes the node and stops here; any other exception is
                    // rethrown unchanged.
                    Device.Remove(node);
                    return false;
                }
                catch {
                    throw;
                }

                // Fans
                new_pmbusfan_device(node).AddCallback(root, UpdateFan);

                // Temp
                new_temp_device(node).AddCallback(root, UpdateTemp);

                // Mains power
                var rail12vRef = (device_type == 10) ? rail12v_ax1500 : rail12v;
                var rail12vNameRef = (device_type == 10) ? rail12v_names_ax1500 : rail12v_names;

                // These are the indices of the last two rails in the name tables: 10 and 11 when
                // there are ten PCIe rails, otherwise 8 and 9. For a six-rail model the devices
                // use 12V pages 0–5 and then 8 and 9, so pages 6 and 7 get no device.
                int sataIdxRef = (device_type == 10) ? 10 : 8;
                int atx12vIdxRef = (device_type == 10) ? 11 : 9;

                //----------------------
                // Main power device
                //----------------------
                var main = new_power_device(node, 0,
                                "Main","MAIN");

                //----------------------
                // Voltage rail devices
                //----------------------

                // 12 Volt rail for HX and RM
                if (device_type == 0)
                {
                    // HX and RM don't have separate 12V rails

                    new_power_device(node, -1,
                        "Atx12V",
                        "PSU 12V").
                        AddCallback(root, UpdateAuxPower);

                    // Presetting DisableOCP gives the main device the key from the start, so the
                    // front-end path of UpdateMainsPower finds it and writes it.
                    main.Parameter["DisableOCP"] = 1;
                }
                else
                {
                    // PCIe 12V rails for AX
                    for (var rail_idx = 0; rail_idx < device_type; rail_idx++)
                        new_power_device(node, rail_idx,
                            rail12vRef[rail_idx],
                            rail12vNameRef[rail_idx]).
                            AddCallback(root, UpdatePciePower);

                    // ATX12V and PERIPHERAL 12V rails
                    new_power_device(node, sataIdxRef,
                        rail12vRef[sataIdxRef],
                        rail12vNameRef[sataIdxRef]).
                        AddCallback(root, UpdatePciePower);

                    new_power_device(node, atx12vIdxRef,
                        rail12vRef[atx12vIdxRef],
                        rail12vNameRef[atx12vIdxRef]).
                        AddCallback(root, UpdatePciePower);
                }
                main.AddCallback(root, UpdateMainsPower);

                // 2 Voltage rails for all (5V, 3V3)
                for (int rail_idx = 0; rail_idx < 2; rail_idx++)
                    new_power_device(node, rail_idx,
                        rail_Xv[rail_idx],
                        rail_Xv_names[rail_idx]).
                        AddCallback(root, UpdateAuxPower);

                return true;
            }
            return false;
        }
    }
}
