/*
 * Polls a liquid-cooling controller over a SimpleIO bus and mirrors its fan, pump and temperature
 * channels as Device objects. Update reads all current and maximum RPMs plus the temperature
 * registers in two batches and caches them in the node's arrays. It then creates devices for slots
 * that look populated and registers updateFanDevice or updateTempDevice as their callbacks. The
 * fan callback reports the cached RPM, loads a new fan's configuration once through getNewFan, and
 * on front-end changes writes mode, fixed duty or RPM and curves back through updateFan. tempGuids
 * links temperature devices to sensor slots so a fan's configuration can name its sensor by index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelmeVo.PlugIns {
    public class MantaNode : NodeBase {
        /// <summary>
        /// Maps the Udid of each temperature device this node created to its sensor slot; getNewFan
        /// searches it by slot, updateFan by Udid, and updateFanDevice uses it to tell local
        /// sensors from foreign controllers.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> tempGuids = new ConcurrentDictionary<Guid, int>();
        /// <summary>
        /// Count of temperature slots Update polls; it is set only while the node is new and stays
        /// 0 until then.
        /// </summary>
        private int temps = 0;
        private readonly double[] temp_current = new double[4];
        /// <summary>
        /// Indexed by fan slot, with slot 4 read for the pump device; filled by Update and by the
        /// plain-poll branch of updateFanDevice.
        /// </summary>
        private readonly double[] rpm_current = new double[5];
        private readonly double[] rpm_max = new double[5];
        private int fans = 0;

        /// <summary>
        /// Sensor slot decoded by the most recent getNewFan call; Update reuses it when linking a
        /// new curve-mode fan to a temperature device.
        /// </summary>
        private int last_tempChannel;

        public MantaNode(BackendPlugIn root, Device parent, Device device, SimpleIO io, int address) : base(root, parent, device, io, address) { }

        /// <summary>
        /// Reads the fan's whole configuration in one batch from a block based at 32 + 16 ×
        /// fanChannel: settings, two RPM-curve blocks and two temperature-curve blocks. If the read
        /// fails it returns without setting HasData, so updateFanDevice tries again on its next
        /// call.
        /// </summary>
        private void getNewFan(Device device, int fanChannel) {
            var CurveTemp = new double[5];
            var CurveRpm = new double[5];

            Returns rets;
            if(!io.ReadWrite(out rets, new Command[]{
                new Command(this.channel, CommandSize.CmdBlock, 32+fanChannel*16, 6),
                new Command(this.channel, CommandSize.CmdBlock, 35+fanChannel*16, 6),
                new Command(this.channel, CommandSize.CmdBlock, 38+fanChannel*16, 4),
                new Command(this.channel, CommandSize.CmdBlock, 40+fanChannel*16, 6),
                new Command(this.channel, CommandSize.CmdBlock, 43+fanChannel*16, 4)
            }))
                return;

            // Config byte layout as used below: bit 7 detected, bit 0 four-pin, bits 1–3 mode,
            // bits 4–6 sensor slot.
            int config = rets[0].Data[0];

            if(device.IsNew
                && (config&0x80) != 0x80) {
                // Device doesn't exist, but was never saved to the db
                Device.Remove(device);
                return;
            }

            device.Set(DeviceParam.Detected, (config & 0x80) == 0x80);
            device.Set(DeviceParam.PinMode, (config & 0x01) == 0x01 ? "4-Pin" : "3-Pin");

            // Pumps ignore the stored settings and always report full PWM in Maximum mode.
            if(device.Type == DeviceType.Pump) {
                device.Set(DeviceParam.TargetPwm, 255);
                device.Set(DeviceParam.Detected, true);
                device.Set(DeviceParam.Mode, (int)FanMode.Maximum);
            } else {
                int target = rets[0].Data[2];
                FanMode mode = FanMode.Pwm;

                // The mask drops the pin bit; e.g. config 0x9B gives 0b1010, so Balanced, with bit
                // 7 set (detected), bit 0 set (4-Pin) and sensor slot (0x9B & 0x70) >> 4 = 1.
                switch (config&0b1110) {
                    case 0b0100:
                        mode = FanMode.Rpm;
                        break;

                    case 0b1000:
                        mode = FanMode.Quiet; // Quiet
                        break;
                    case 0b1010:
                        mode = FanMode.Balanced; // Standard
                        break;
                    case 0b1100:
                        mode = FanMode.Performance; // Hot
                        break;
                    case 0b1110:
                        mode = FanMode.Custom; // Manual curve
                        break;

                    case 0b0010:
                    case 0b0011:
                    default:
                        // Fixed mode is shown as Maximum only when the duty byte is exactly 255.
                        mode = (target == 255 ? FanMode.Maximum : FanMode.Pwm);
                        break;
                }

                // Duty byte 0–255 becomes a percentage: 255 gives 100, 128 gives about 50.2.
                device.Set(DeviceParam.TargetPwm, (target / 2.55));
                device.Set(DeviceParam.TargetRpm, BitConverter.ToUInt16(rets[0].Data, 4));
                device.Set(DeviceParam.Mode, (int)mode);

                // Five points come from two reads: i = 0–2 from the 6-byte block at offsets 0, 2,
                // 4, and i = 3–4 from the 4-byte block at 0, 2. Temperatures are 8.8 fixed point,
                // so raw 11648 gives 45.5.
                for (int i = 0; i < 5; i++) {
                    CurveRpm[i] = BitConverter.ToUInt16(rets[1 + (i / 3)].Data, (i % 3) * 2);
                    CurveTemp[i] = BitConverter.ToUInt16(rets[3 + (i / 3)].Data, (i % 3) * 2) / 256.0;
                }
                device.Set(DeviceParam.CurveRpm, CurveRpm);
                device.Set(DeviceParam.CurveTemp, CurveTemp);
                
                // Only a fan without a controller takes one from the hardware; the lookup yields
                // Guid.Empty when no temperature device has that slot yet, and slots 4–7 leave it
                // unset.
                if(device.Controller == Guid.Empty) {
                    this.last_tempChannel = ((config & 0b1110000) >> 4);
                    if(this.last_tempChannel < 4) {
                        device.Controller = this.tempGuids.FirstOrDefault(p => p.Value == this.last_tempChannel).Key;
                    }
                }
            }
            
            // Marks the configuration as loaded so updateFanDevice stops calling this method.
            device.HasData = true;
        }

        /// <summary>
        /// Builds one write batch from the device's parameters: config register first, then an
        /// optional fixed duty or RPM value, then the curves for non-pump devices.
        /// </summary>
        private void updateFan(Device device, int fanChannel) {
            try {
                if (device == null || device.Parameter == null)
                    return;

                var batchCommands = new Commands();
                // Percentage back to a duty byte, truncated: 50 gives 127, 100 gives 255.
                int duty = (int)(device.Get<double>(DeviceParam.TargetPwm) * 2.55);
                int tempChannel = 0x70;
                Command? fixedRpmValue = null;

                // The upper nibble carries the sensor slot, e.g. slot 2 gives 0x20 before mode
                // bits are added; a controller that is not a local sensor keeps 0x70.
                if (this.tempGuids.ContainsKey(device.Controller))
                    tempChannel = this.tempGuids[device.Controller] << 4;
                else
                    tempChannel = 0x70;

                var fanMode = (FanMode)device.Get<int>(DeviceParam.Mode);
                // Mode bits here match the decoding in getNewFan, so a mode written and read back
                // stays the same.
                switch (fanMode) {
                    case FanMode.Maximum:
                    case FanMode.Pwm: // Fixed
                        if (fanMode == FanMode.Maximum)
                            duty = 0xff;
                        tempChannel |= 0b0010;
                        // Fixed duty goes to register 33 as the duty byte followed by a zero byte.
                        fixedRpmValue = new Command(this.channel, 33 + fanChannel * 16, new byte[] { (byte)duty, 0 });
                        break;

                    case FanMode.Rpm:
                        // Target RPM is written to register 34 as two bytes in BitConverter's byte
                        // order.
                        var fixedRpm = BitConverter.GetBytes(device.Get<short>(DeviceParam.TargetRpm));
                        fixedRpmValue = new Command(this.channel, 34 + fanChannel * 16, new byte[] { fixedRpm[0], fixedRpm[1] });
                        tempChannel |= 0b0100;
                        break;

                    case FanMode.Quiet: // Quiet
                        tempChannel |= 0b1000;
                        break;

                    case FanMode.Balanced: // Standard
                        tempChannel |= 0b1010;
                        break;

                    case FanMode.Performance: // Hot
                        tempChannel |= 0b1100;
                        break;

                    case FanMode.Custom: // Manual curve
                        tempChannel |= 0b1110;
                        break;

                    default:
                        break;
                }

                batchCommands.Add(new Command(this.channel, 32 + fanChannel * 16, new byte[] { (byte)tempChannel, 0 }));
                if (fixedRpmValue != null)
                    batchCommands.Add(fixedRpmValue.Value);

                if(device.Type != DeviceType.Pump) {
                    bool hasCurveRpm = true;
                    // With no stored curve, the curve is read from the device and stored instead
                    // of written; hasCurveRpm ends false only when that read fails, which also
                    // skips the temperature curve.
                    if(!device.Parameter.ContainsKey(DeviceParam.CurveRpm)) {
                        Returns rets;
                        if (io.ReadWrite(out rets, new Command[]{
                            new Command(this.channel, CommandSize.CmdBlock, 35+fanChannel*16, 6),
                            new Command(this.channel, CommandSize.CmdBlock, 38+fanChannel*16, 4),
                        })) {
                            var CurveRpm = new double[5];
                            for (int i = 0; i < 5; i++) 
                                CurveRpm[i] = BitConverter.ToUInt16(rets[(i / 3)].Data, (i % 3) * 2);
                            device.Set(DeviceParam.CurveRpm, CurveRpm);
                        }
                        hasCurveRpm = device.Parameter.ContainsKey(DeviceParam.CurveRpm);
                    } else {
                        // Five points packed as ten bytes, each truncated to 16 bits, written from
                        // register 35.
                        var buffer = new byte[10];
                        var CurveRpm = (double[])device.Parameter[DeviceParam.CurveRpm];
                        for (int i = 0; i < 5; i++) {
                            byte[] rpm = BitConverter.GetBytes(((short)CurveRpm[i]));
                            buffer[i * 2 + 0] = rpm[0];
                            buffer[i * 2 + 1] = rpm[1];
                        }
                        batchCommands.Add(new Command(this.channel, 35 + fanChannel * 16, buffer));
                    }

                    if (hasCurveRpm) {
                        if(!device.Parameter.ContainsKey(DeviceParam.CurveTemp)) {
                            Returns rets;
                            if (io.ReadWrite(out rets, new Command[]{
                                new Command(this.channel, CommandSize.CmdBlock, 40+fanChannel*16, 6),
                                new Command(this.channel, CommandSize.CmdBlock, 43+fanChannel*16, 4),
                            })) {
                                var CurveTemp = new double[5];
                                for (int i = 0; i < 5; i++) 
                                    CurveTemp[i] = BitConverter.ToUInt16(rets[(i / 3)].Data, (i % 3) * 2) / 256.0;
                                device.Set(DeviceParam.CurveTemp, CurveTemp);
                            }
                        } else {
                            var buffer = new byte[10];
                            var CurveTemp = (double[])device.Parameter[DeviceParam.CurveTemp];
                            for (int i = 0; i < 5; i++) {
                                // Degrees go to 8.8 fixed point, e.g. 45.5 becomes 11648.
                                byte[] temp = BitConverter.GetBytes(((short)(CurveTemp[i] * 256.0)));
                                buffer[i * 2 + 0] = temp[0];
                                buffer[i * 2 + 1] = temp[1];
                            }
                            batchCommands.Add(new Command(this.channel, 40 + fanChannel * 16, buffer));
                        }
                    }
                }
                // For pumps the batch holds only the config write and the fixed-duty write.
                io.Write(batchCommands);
            } catch (Exception e) {
                ConsoleTrace.TraceError(e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Callback for fans and the pump; returns true when the shown RPM changed or a new fan's
        /// configuration has just loaded, false on missing channel, removal or a failed read.
        /// </summary>
        private bool updateFanDevice(Device device, bool frontEndUpdate) {
            if (device == null)
                return false;

            if (!device.Parameter.ContainsKey(DeviceParam.Channel))
                return false;

            if (device.Removed)
                return false;

            int fanChannel = device.Get<int>(DeviceParam.Channel);
            // Shows the RPM cached by Update or an earlier call; the fresh reading in the
            // plain-poll branch below updates the cache, so it appears on the next call.
            bool changed = device.Value != rpm_current[fanChannel];
            device.Value = rpm_current[fanChannel];
            device.Set(DeviceParam.MaxRpm, rpm_max[fanChannel]);

            // New or unloaded fans take this path even on front-end updates; a fan whose
            // configuration never loads keeps returning false.
            if (device.IsNew || !device.HasData) {
                this.getNewFan(device, fanChannel);
                if (device.Removed) // Removed by subsequent call
                    return false;

                if (device.HasData)
                    changed = true;
                else
                    return false;
            } else if (frontEndUpdate) { // Same as writing the same value back
                this.updateFan(device, fanChannel);
            } else {
                // A plain poll re-reads only the current RPM word at 11 + fanChannel.
                if(!this.io.ReadWrite(out Returns rets, new Command[]{
                    new Command(this.channel, CommandSize.CmdWord, 11 + fanChannel),
                }))
                    return false;
                this.rpm_current[fanChannel] = BitConverter.ToUInt16(rets[0].Data, 0);
            }

            // When the controller is a device outside tempGuids, its value is pushed to the
            // hardware each call as 8.8 fixed point at register 26 + fanChannel, e.g. 40.0 becomes
            // 10240.
            var controller = device.Controller;
            if (controller != Guid.Empty)
                if (!tempGuids.ContainsKey(controller)) {
                    var ctrl = Device.FromUdid(controller);
                    if (ctrl != null) {
                        short temp = (short)(((double)ctrl.Value) * 256);
                        this.io.Write(
                            new Command(this.channel, 26 + fanChannel, temp)
                        );
                    }
                }

            return changed;
        }

        /// <summary>
        /// Temperature callback: re-reads the sensor word at 7 + slot, caches the raw value and
        /// shows it clamped to 0–150. Raw 0xFF00 reads as −256, so −1.0, shown as 0; slots outside
        /// 0–3 return false.
        /// </summary>
        private bool updateTempDevice(Device device, bool frontEndUpdate) {
            if (!device.Parameter.ContainsKey(DeviceParam.Channel))
                return false;

            int tempChannel = device.Get<int>(DeviceParam.Channel);
            if (tempChannel < 0 || tempChannel >= temp_current.Length)
                return false;

            Returns rets;
            var batchCommands = new Commands();
            batchCommands.Add(new Command(channel, CommandSize.CmdWord, 7 + tempChannel));
            if(!io.ReadWrite(out rets, batchCommands))
                return false;

            temp_current[tempChannel] = (BitConverter.ToInt16(rets[0].Data, 0) / 256.0);

            double tempCopy = temp_current[tempChannel];
            if (tempCopy < 0) {
                tempCopy = 0;
            } else if (tempCopy > 150) {
                tempCopy = 150;
            }

            bool r = device.Value != tempCopy;
            device.Value = tempCopy;

            return r;
        }

        /// <summary>
        /// Firmware updates are handled entirely by NodeBase.
        /// </summary>
        public override string UpdateNode(Action<int, string> notifyPercentDone, SRecord image) {
            return base.UpdateNode(notifyPercentDone, image);
        }

        public override bool Update(Device node, bool frontEndUpdate) {
            if (node.Error == ErrorCode.DeviceNotPresent)
                return false;

            bool changed = false;
            // Slot counts come from the node name only while it is new: five fans including the
            // pump and four sensors by default, fewer for the two exact model names.
            if(node.IsNew) {
                this.fans = 5;  // Pump counted as a "Fan"
                this.temps = 4;
                if(node.Name == "Corsair H80") {
                    this.temps = 1;
                    this.fans = 2;
                }
                if(node.Name == "Corsair H100") {
                    this.temps = 1;
                    this.fans = 4;
                }
            }

            // Blocks at 11 (6 bytes) and 14 (4 bytes) hold five current RPM words, blocks at 16
            // and 19 five maximum RPM words; a failed read returns false and leaves the caches as
            // they were.
            if (!io.ReadWrite(out Returns rets_rpm, new Command[]{
                new Command(this.channel, CommandSize.CmdBlock, 11, 6),
                new Command(this.channel, CommandSize.CmdBlock, 14, 4),
                new Command(this.channel, CommandSize.CmdBlock, 16, 6),
                new Command(this.channel, CommandSize.CmdBlock, 19, 4),
            }))
                return false;

            var commands = new Commands();
            for (int i = 0; i < this.temps; i++)
                commands.Add(new Command(this.channel, CommandSize.CmdWord, 7 + i));
            
            if(!io.ReadWrite(out Returns rets_temp, commands))
                return false;
                
            // Any parsing exception, such as a short reply, zeroes every polled slot, so the
            // thresholds below skip all of them this pass.
            try {
                for (int i = 0; i < this.fans; i++) {
                    this.rpm_current[i] = BitConverter.ToUInt16(rets_rpm[i / 3].Data, (i % 3) * 2);
                    this.rpm_max[i] = BitConverter.ToUInt16(rets_rpm[2 + (i / 3)].Data, (i % 3) * 2);
                }

                for (int i = 0; i < this.temps; i++) {
                    this.temp_current[i] = BitConverter.ToInt16(rets_temp[i].Data, 0) / 256.0;
                }
            } catch {
                for (int i = 0; i < this.fans; i++) {
                    this.rpm_current[i] = this.rpm_max[i] = 0;
                }

                for (int i = 0; i < this.temps; i++) {
                    this.temp_current[i] = 0;
                }
            }

            // The prefix is picked by substring, and only the two model prefixes lead to a pump
            // device further down.
            var prefix = "Cooling ";
            if (node.Name.Contains("H80")) {
                prefix = "H80 ";
            } else if (node.Name.Contains("H100")) {
                prefix = "H100 ";
            }

            for (int i = 0; i < this.temps; i++) {
                // Readings under 10 °C are treated as an unconnected sensor.
                if(this.temp_current[i] < 10)
                    continue;

                var dev = node.CreateDevice(prefix + " Temp " + (1 + i), i, DeviceType.Temp, new ParameterList {
                    { DeviceParam.Channel, i},
                });
                if (dev != null && dev.IsNew) {
                    changed = true;
                    this.tempGuids[dev.Udid] = i;
                    dev.AddCallback(this.root, this.updateTempDevice);
                }
            }


            for (int i = 0; i < this.fans; i++) {
                // Slots spinning under 250 RPM are treated as having no fan.
                if (rpm_current[i] < 250)
                    continue;

                var device = node.CreateDevice(prefix + " Fan " + (1 + i), i, DeviceType.Fan, new ParameterList {
                        { DeviceParam.Channel, i },
                    });

                changed |= device.IsNew && !device.Removed;

                if (device.IsNew) {
                    device.AddCallback(this.root, this.updateFanDevice);

                    // A new curve-mode fan without a controller is tied to the temperature device
                    // for last_tempChannel, which is created and registered here if it is new.
                    if(device.Controller == Guid.Empty)
                        if (device.Mode != FanMode.Rpm && device.Mode != FanMode.Maximum && device.Mode != FanMode.Pwm) {
                            var dev = node.CreateDevice(prefix + " Temp " + (1 + this.last_tempChannel), this.last_tempChannel, DeviceType.Temp, new ParameterList {
                                { DeviceParam.Channel, this.last_tempChannel },
                            });

                            if (dev != null) {
                                if (dev.IsNew) {
                                    changed = true;
                                    this.tempGuids[dev.Udid] = this.last_tempChannel;
                                    dev.AddCallback(this.root, this.updateTempDevice);
                                }

                                device.Controller = dev.Udid;
                            }
                        }
                }
            }

            // The pump uses channel 4, so updateFanDevice reads RPM slot 4 and register 11 + 4 for
            // it; its callback is added on every Update call.
            if(prefix != "Cooling ") { // Only exists on H80i and H100i
                var pump = node.CreateDevice(prefix + " Pump", 0, DeviceType.Pump, new ParameterList {
                    { DeviceParam.Channel, 4 },
                });

                pump.AddCallback(this.root, this.updateFanDevice);

                changed |= pump.IsNew && !pump.Removed;
            }

            return changed;
        }
    }
}
