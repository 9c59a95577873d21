/*
 * Drives one node reached over a channel and exposes its temperature sensors, LEDs, fans and an
 * optional pump as child devices. On the node's first Update it reads how many LED, temperature
 * and fan channels exist and builds a name prefix. Every later Update (re)creates the children and
 * attaches updateTempDevice, updateLedDevice or updateFanDevice as their polling callbacks. Each
 * fan or LED callback reads the hardware settings on its first poll, writes settings back when the
 * front end changes them, and then reads live values. tempGuids and tempIndex link temperature
 * devices to hardware temperature channels, so fans and LEDs can name their controller, with 7
 * meaning none.
 */
using System;
using System.Collections.Generic;

namespace BelmeVo.PlugIns
{
	public class HydroNode : NodeBase {

		/// <summary>
		/// Channel counts, set only when Update sees a new node; the creation loops depend on them.
		/// </summary>
		private int chs_leds;
		private int chs_temp;
		private int chs_fans;

		/// <summary>
		/// tempGuids and tempIndex are always written together, so each is the inverse of the
		/// other.
		/// </summary>
		private readonly Dictionary<Guid, int> tempGuids = new Dictionary<Guid, int>();
		private readonly Dictionary<int, Guid> tempIndex = new Dictionary<int, Guid>();

		private bool ledWorkaround;
		private bool hasDcControl;
		/// <summary>
		/// Per-NodeID three-value arrays passed to the RgbString conversions; key 0 is the fallback
		/// for NodeIDs not listed.
		/// </summary>
		private Dictionary<int, double[]> deviceWhite = new Dictionary<int, double[]>()
		{
			{0x053D, new double[] { 1.000, 0.953, 0.808 }},
			{0x0540, new double[] { 1, 1, 1 }},
			{0x0541, new double[] { 1, 1, 1 }},
			{0x0, new double[] { 1, 1, 1 }}
		};

		/// <summary>
		/// The first command selects the fan channel, so the replies for the real registers start
		/// at index 1. If the transaction fails, the device is left unchanged.
		/// </summary>
		private void getNewFan(Device device, int fanChannel) {
			Returns returns;

			if (!io.ReadWrite(out returns,
				new Command(channel, 0x10, (byte) fanChannel),
				new Command(channel, CommandSize.CmdByte, 0x12), // Type detect
				new Command(channel, CommandSize.CmdWord, 0x16), // Tach
				new Command(channel, CommandSize.CmdWord, 0x17), // MaxRpm
				new Command(channel, CommandSize.CmdByte, 0x13), // Pwm
				new Command(channel, CommandSize.CmdWord, 0x14), // Target
				new Command(channel, CommandSize.CmdBlock, 0x19, 10), // RPM Curve
				new Command(channel, CommandSize.CmdBlock, 0x1A, 10) // Temp Curve
				))
				return;

			// Bit 0x80 of the type byte marks a present fan; a channel without it is removed as a
			// device.
			if ((returns[1].Data[0] & 0x80) != 0x80) {
				Device.Remove(device);
				return;
			}

			byte type = returns[1].Data[0];
			byte pwm = returns[4].Data[0];
			int nodeId = 0;
			double max_rpm = BitConverter.ToUInt16(returns[3].Data, 0);
			double target_rpm = max_rpm;

			FanMode mode = FanMode.Default;
			bool modeSet = false;

			// AIO workaround
			if (device.Type == DeviceType.Pump && node != null && node.Parameter.ContainsKey("NodeID")) {
				nodeId = ((int)node.Parameter["NodeID"]) & 0xFF;
				if (nodeId != 0) {
					// For these NodeIDs the mode comes from the target RPM: 2350 means Quiet, 2950
					// means Performance, and any other value is coerced to 2350 and Quiet.
					if (nodeId == 0x40 || nodeId == 0x41) {
						target_rpm = BitConverter.ToUInt16(returns[5].Data, 0);
						switch ((int)target_rpm) {
							case 2350:
								mode = FanMode.Quiet;
								break;
							case 2950:
								mode = FanMode.Performance;
								break;
							default:
								target_rpm = 2350;
								mode = FanMode.Quiet;
								break;
						}
						modeSet = true;
					}
				}
			}
			if (!modeSet) {
				// Bits 1 to 3 select the mode; for example type 0x85 gives 0x85 & 0x0E = 0x04,
				// which is Rpm with the target read from register 0x14. PWM 0xFF is shown as
				// Maximum.
				switch (type & 0x0E) {
					case 0x02:
						if (pwm == 0xFF)
							mode = FanMode.Maximum;
						else
							mode = FanMode.Pwm;
						break;
					case 0x04:
						target_rpm = BitConverter.ToUInt16(returns[5].Data, 0);
						mode = FanMode.Rpm;
						break;
					case 0x08:
						mode = FanMode.Quiet;
						break;
					case 0x0A:
						mode = FanMode.Balanced;
						break;
					case 0x0C:
						mode = FanMode.Performance;
						break;
					case 0x0E:
						mode = FanMode.Custom;
						break;
					default:
						mode = FanMode.Default;
						break;
				}
			}

			// Bits 4 to 6 hold the temperature channel; for example (0x85 >> 4) & 7 = 0. The value
			// 7 means no hardware sensor.
			int tempChannel = (type >> 4) & 0x7;
			if (tempChannel != 7) {
				// Establish controller
				if (!tempIndex.ContainsKey(tempChannel)) {
					string prefix = (string)node.Parameter["Prefix"];
					string name = prefix + "Temp";
					if (chs_temp > 1) {
						name += " ";
						if (prefix.StartsWith("Commander Mini")) {
							name += (4 - tempChannel).ToString();
						}
						else {
							name += (1 + tempChannel).ToString();
						}
					}
					Device dev = node.CreateDevice(name, tempChannel, DeviceType.Temp, new ParameterList { {"Channel", tempChannel} });
					if (dev != null) { 
						dev.AddCallback(
							root, updateTempDevice
						);
					}
					tempGuids[dev.Udid] = tempChannel;
					tempIndex[tempChannel] = dev.Udid;
				}
				device.Controller = tempIndex[tempChannel];
			} else {
				ConsoleTrace.TraceWarning(device.Name + " is missing controller ID");
			}

			// Pump values are doubled, as updateFanDevice does for the tach and max readings.
			if (device.Type == DeviceType.Pump) {
				target_rpm *= 2;
			}

			double[] temps = new double[5];
			double[] rpms = new double[5];
			// Each curve register holds five 16-bit values; temperatures are 8.8 fixed point, so a
			// raw 7808 / 256 = 30.5.
			for (int i = 0; i < 5; ++i) {
				rpms[i] = BitConverter.ToUInt16(returns[6].Data, i * 2);
				temps[i] = BitConverter.ToInt16(returns[7].Data, i * 2) / 256.0;
			}

			device.Mode = mode;
			device.Parameter["TargetRpm"] = target_rpm;
			// The PWM byte is stored as a percent: 255 / 2.55 = 100.
			device.Parameter["TargetPwm"] = pwm / 2.55;
			device.Parameter["CurveRpm"] = rpms;
			device.Parameter["CurveTemp"] = temps;
		}

		/// <summary>
		/// Builds a type byte with the temperature channel in bits 4 to 6 and the mode in bits 1 to
		/// 3, then writes the channel select, the type and any mode-specific registers in a single
		/// write.
		/// </summary>
		private void updateFan(Device device, int fanChannel) {
			Commands commands = new Commands();

			Guid guid = device.Controller;
			// A controller that is not an internal temperature device maps to 7, meaning no
			// hardware sensor.
			int tempChannel = tempGuids.ContainsKey(guid) ? tempGuids[guid] : 0x7;

			byte type = (byte)(tempChannel << 4);
			// The percent is turned back into a byte; for example 50 * 2.55 = 127.5, which clips
			// to 127.
			byte pwm = clip((double) device.Parameter["TargetPwm"] * 2.55);
			int target_rpm = 0;
			bool modeSet = false;

			// Workaround for AIO mapping
			Device parent;
			// Mirrors the NodeID case in getNewFan: Performance writes 2950, any other mode writes
			// 2350, and Rpm mode bit 4 is set. Here target_rpm first holds the NodeID.
			if (device.Type == DeviceType.Pump && (parent = Device.FromUdid(device.Parent)) != null && parent.Parameter.ContainsKey("NodeID")) {
				target_rpm = ((int)parent.Parameter["NodeID"]) & 0xFF;
				if (target_rpm != 0) {
					if (target_rpm == 0x40 || target_rpm == 0x41) {
						type |= 4;
						switch (device.Mode) {
							case FanMode.Performance:
								target_rpm = 2950;
								break;
							default:
								target_rpm = 2350;
								break;
						}
						commands.Add(new Command(channel, 0x14, (short)target_rpm));
						modeSet = true;
					}
				}
			}

			if (!modeSet) {
				// These mode codes are the inverse of the decoding in getNewFan. Default writes 6,
				// which reads back as Default through that switch's default branch.
				switch (device.Mode) {
					case FanMode.Maximum:
					case FanMode.Pwm:
						if (device.Mode == FanMode.Maximum)
							pwm = 0xFF;
						type |= 2;
						commands.Add(new Command(channel, 0x13, pwm));
						break;
					case FanMode.Rpm:
						type |= 4;
						// TargetRpm is stored as a double, so it is read as one and truncated.
						short fan_rpm = (short)(double) device.Parameter["TargetRpm"];
						commands.Add(new Command(channel, 0x14, fan_rpm));
						break;
					case FanMode.Default:
						type |= 6;
						break;
					case FanMode.Quiet:
						type |= 8;
						break;
					case FanMode.Balanced:
						type |= 10;
						break;
					case FanMode.Performance:
						type |= 12;
						break;
					case FanMode.Custom:
						double[] rpms = (double[]) device.Parameter["CurveRpm"];
						byte[] rpmsBuffer = new byte[10];
						double[] temps = (double[]) device.Parameter["CurveTemp"];
						byte[] tempsBuffer = new byte[10];
						type |= 14;
						// Both curve arrays must hold at least five entries.
						for (int i = 0; i < 5; ++i) {
							byte[] rpmInts = BitConverter.GetBytes((short) rpms[i]);
							rpmsBuffer[i * 2] = rpmInts[0];
							rpmsBuffer[i * 2 + 1] = rpmInts[1];
							// The temperature is scaled to 8.8 fixed point. For example, 30.5 * 256 =
							// 7808.
							byte[] tempInts = BitConverter.GetBytes((short)(temps[i] * 256));
							tempsBuffer[i * 2] = tempInts[0];
							tempsBuffer[i * 2 + 1] = tempInts[1];
						}
						commands.Add(new Command(channel, 0x19, rpmsBuffer));
						commands.Add(new Command(channel, 0x1A, tempsBuffer));
						break;
				}
			}

			// The channel select and type must come before the mode-specific registers, so they
			// lead the list.
			Commands cmds = new Commands {
				new Command(channel, 0x10, (byte)fanChannel),
				new Command(channel, 0x12, type)
				};
			foreach (Command cmd in commands) {
				cmds.Add(cmd);
			}
			io.Write(cmds);
		}

		/// <summary>
		/// On the first poll the settings are read, unless data already exists. On later polls they
		/// are written only when the front end asks. Live readings are taken on every poll.
		/// </summary>
		private bool updateFanDevice(Device device, bool frontEndUpdate) {

			int chan = (int) device.Parameter["Channel"];
			bool hasUpdated = false;
			if (device.IsNew) {
				if (!device.HasData) {
					getNewFan(device, chan);
				}
				hasUpdated = true;
			}
			else if (frontEndUpdate) {
				updateFan(device, chan);
			}

			// getNewFan may have removed a fan it did not detect.
			if (device.Removed)
				return false;
			Commands update = new Commands {
				new Command(channel, 0x10, (byte)chan),
				new Command(channel, CommandSize.CmdWord, 0x16), // Tach
				new Command(channel, CommandSize.CmdWord, 0x17), // MaxRpm
				new Command(channel, CommandSize.CmdByte, 0x12) // Type
			};

			Guid guid = device.Controller;
			if (guid != Guid.Empty) {
				Device sensor = Device.FromUdid(guid);
				if (sensor != null) {
					// For a sensor that is not an internal channel, its value is pushed to
					// register 0x15 as 8.8 fixed point. For example, 35.2 * 256 + 0.5 = 9011.7,
					// which truncates to 9011.
					if (!tempGuids.ContainsKey(guid)) {
						short temp = (short)((double)sensor.Value * 256.0 + 0.5);
						update.Add(new Command(channel, 0x15, temp));
					}
				}
				else {
					ConsoleTrace.TraceWarning(device.Name + " is missing controller ID");
				}
			}
			else if (!device.Removed) {
				ConsoleTrace.TraceWarning(device.Name + " is missing controller ID");
			}

			Returns returns;
			if (io.ReadWrite(out returns,
				update
				)) {
				// Reply 0 belongs to the select command, so tach is at 1, max RPM at 2 and type at
				// 3.
				double maxS = BitConverter.ToInt16(returns[2].Data, 0);
				double rawS = BitConverter.ToInt16(returns[1].Data, 0);
				int type = returns[3].Data[0];

				if (device.Type == DeviceType.Pump) {
					maxS *= 2;
					rawS *= 2;
				}

				hasUpdated |= device.UpdateValue(rawS);
				hasUpdated |= device.Parameter.Update("MaxRpm", maxS);

				// When the detected bit is set, bit 0 means 4-Pin. Otherwise the fan is DC or
				// 3-Pin, depending on the node name.
				if ((type & 0x80) == 0x80) {
					string pinMode = (hasDcControl) ? "DC" : "3-Pin";
					if ((type & 1) == 1) {
						pinMode = "4-Pin";
					}
					hasUpdated |= device.Parameter.Update("PinMode", pinMode);
					hasUpdated |= device.Parameter.Update("Detected", true);
				}
				else {
					hasUpdated |= device.Parameter.Update("Detected", false);
				}
			}

			return hasUpdated;
		}

		/// <summary>
		/// Clamps to 0..255 and truncates; 300 gives 255, and 127.9 gives 127.
		/// </summary>
		private static byte clip(double x) {
			if (x < 0)
				return 0;
			if (x > 255)
				return 0xFF;
			return (byte)x;
		}

		/// <summary>
		/// Packs the three gradient thresholds as 8.8 words, two bytes each in BitConverter order.
		/// </summary>
		private static byte[] GetTemps(double[] temps) {
			byte[] bytes = new byte[2 * 3];
			for (int i = 0; i < 3; ++i) {
				byte[] word = BitConverter.GetBytes((short)(256.0 * temps[i]));
				bytes[i * 2] = word[0];
				bytes[i * 2 + 1] = word[1];
			}
			return bytes;
		}

		/// <summary>
		/// Packs the first num colour strings as three bytes each; steps must have at least num
		/// entries.
		/// </summary>
		private static byte[] GetSteps(string[] steps, int num, double[] gamma) {
			byte[] bytes = new byte[3 * num];
			for (int i = 0; i < num; ++i) {
				byte[] rgb = RgbString.ToRgb(steps[i], gamma); // linearize
				for (int j = 0; j < 3; ++j) {
					bytes[i * 3 + j] = rgb[j];
				}
			}
			return bytes;
		}

		/// <summary>
		/// Reads the LED state in two transactions, each starting with the LED channel select. The
		/// parent device must carry a NodeID. Returns false, without setting HasData, if either
		/// transaction fails.
		/// </summary>
		private bool getNewLed(Device device, int ledChannel) {
			Commands toRead = new Commands();

			int nodeId = (int) Device.FromUdid(device.Parent).Parameter["NodeID"];
			double[] white = deviceWhite.ContainsKey(nodeId) ? deviceWhite[nodeId] : deviceWhite[0];

			toRead.Add(new Command(channel, 0x04, (byte)ledChannel));
			toRead.Add(new Command(channel, CommandSize.CmdByte, 0x6));
			toRead.Add(new Command(channel, CommandSize.CmdBlock, 0x07, 3));
			toRead.Add(new Command(channel, CommandSize.CmdBlock, 0x0B, 12));

			Returns r;
			if (!io.ReadWrite(out r, toRead)) {
				return false;
			}

			toRead = new Commands();

			toRead.Add(new Command(channel, 0x04, (byte)ledChannel));
			toRead.Add(new Command(channel, CommandSize.CmdBlock, 0x09, 6));
			toRead.Add(new Command(channel, CommandSize.CmdBlock, 0x0A, 9));

			Returns r2;
			if (!io.ReadWrite(out r2, toRead)) {
				return false;
			}

			// The top two bits of the mode byte give the mode, 0 to 3.
			int mode = r[1].Data[0] >> 6;
			double[] temps = new double[3];
			string[] tempsrgb = new string[3];
			for (int i = 0; i < 3; ++i) {
				temps[i] = BitConverter.ToInt16(r2[1].Data, i * 2) / 256.0;
				tempsrgb[i] = RgbString.FromRgb(r2[2].Data, i * 3, white); // unlinearize
			}

			string[] steps = new string[4];
			for (int i = 0; i < 4; ++i) {
				steps[i] = RgbString.FromRgb(r[3].Data, i * 3, white); // unlinearize
			}

			// Pulse with a black second step is shown as Fixed with PulseEnable; updateLed turns
			// this back into mode 75 with a black step.
			bool pulse_enable = (mode == 1) && (steps[1] == "#000000");
			if (pulse_enable) {
				mode = 0;
			}

			device.Value = RgbString.FromRgb(r[2].Data, 0, white); // unlinearize
			device.Parameter["TempColor_Rgb"] = tempsrgb;
			device.Parameter["TempColor_Temp"] = temps;
			device.Parameter["CycleStep"] = steps;
			device.Parameter["PulseEnable"] = pulse_enable;
			device.Parameter["Mode"] = mode;
			device.Parameter["CycleSpeed"] = 0xb;
			device.Parameter["Group"] = "Cooling";
			device.HasData = true;

			return true;
		}

		/// <summary>
		/// Loads missing settings from hardware first, then writes colours and a mode byte to
		/// register 0x06 in one write.
		/// </summary>
		private void updateLed(Device device, int ledChannel) {
			int nodeId = (int) Device.FromUdid(device.Parent).Parameter["NodeID"];
			double[] white = deviceWhite.ContainsKey(nodeId) ? deviceWhite[nodeId] : deviceWhite[0];
			if (device == null) {
				return;
			}

			if (!device.Parameter.ContainsKey("TempColor_Temp") ||
				!device.Parameter.ContainsKey("TempColor_Rgb") ||
				!device.Parameter.ContainsKey("CycleStep") ||
				!device.Parameter.ContainsKey("PulseEnable") ||
				!device.Parameter.ContainsKey("Mode")) {
				if (!getNewLed(device, ledChannel)) {
					return;
				}
			}

			Commands commands = new Commands();
			commands.Add(new Command(channel, 0x04, (byte)ledChannel));

			double[] temps = (double[]) device.Parameter["TempColor_Temp"];
			string[] tempsrgb = (string[]) device.Parameter["TempColor_Rgb"];
			string[] steps = (string[]) device.Parameter["CycleStep"];
			int mode = (int) device.Parameter["Mode"];

			int tempChannel = 0x7;

			Guid guid = device.Controller;
			double temp = 0.0;
			Device controller;
			if (guid != Guid.Empty) {
				controller = Device.FromUdid(guid);
				if (controller != null) {
					tempChannel = tempGuids.ContainsKey(guid) ? tempGuids[guid] : 0x7;
					temp = (double) controller.Value;
				}
			}

			// Workaround for older commands - do the mode interpolation manually
			if (ledWorkaround && mode == 3) {
				int ii = 0;
				double ff = 0.0;
				if (temp < temps[0]) {
					// low
					ii = 0;
					ff = 0.0;
				}
				else if (temp < temps[1]) {
					// low to med
					ii = 0;
					ff = (temp - temps[0]) / (temps[1] - temps[0]);
				}
				else if (temp < temps[2]) {
					// med to high
					ii = 1;
					ff = (temp - temps[1]) / (temps[2] - temps[1]);
				}
				else if (temp >= temps[2]) {
					// high
					ii = 1;
					ff = 1.0;
				}
				byte[] col1 = RgbString.ToRgb(tempsrgb[ii], white);
				byte[] col2 = RgbString.ToRgb(tempsrgb[ii + 1], white);
				// Only the first three bytes are set; the rest stay zero.
				byte[] colC = new byte[12];
				colC[0] = clip(col1[0] + (col2[0] - col1[0]) * ff);
				colC[1] = clip(col1[1] + (col2[1] - col1[1]) * ff);
				colC[2] = clip(col1[2] + (col2[2] - col1[2]) * ff);
				commands.Add(new Command(channel, 0x0B, colC));
			}

			// The mode values written are 0, 75, 139, or 0xC0 plus the temperature channel; for
			// example, channel 2 gives 0xC2.
			switch (mode) {
				case 0: // Fixed
					if ((bool) device.Parameter["PulseEnable"]) {
						mode = 75;
						steps[1] = "#000000";
						commands.Add(new Command(channel, 0x0B, GetSteps(steps, 4, white))); // linearize
					}
					else {
						mode = 0;
						commands.Add(new Command(channel, 0x0B, GetSteps(steps, 4, white))); // linearize
					}
					break;
				case 1: // Pulse
					mode = 75;
					commands.Add(new Command(channel, 0x0B, GetSteps(steps, 4, white))); // linearize
					break;
				case 2: // Wave
					mode = 139;
					commands.Add(new Command(channel, 0x0B, GetSteps(steps, 4, white))); // linearize
					break;
				case 3: // Gradient (temperature)
					if (!ledWorkaround) {
						mode = (byte)(0xC0 + tempChannel);
						commands.Add(new Command(channel, 0x09, GetTemps(temps)));
						commands.Add(new Command(channel, 0x0A, GetSteps(tempsrgb, 3, white))); // linearize
					}
					else {
						mode = 0; // constant, in the colour interpolated above
					}
					break;
			}

			commands.Add(new Command(channel, 0x06, (byte)mode));

			io.Write(commands);
		}

		/// <summary>
		/// On the first poll, or whenever data is missing, the state is read. Otherwise it is
		/// written on a front-end change or while the device is new. Each poll then reads the
		/// current colour from register 0x07.
		/// </summary>
		private bool updateLedDevice(Device device, bool frontEndUpdate) {
			int nodeId = (int) Device.FromUdid(device.Parent).Parameter["NodeID"];
			double[] white = deviceWhite.ContainsKey(nodeId) ? deviceWhite[nodeId] : deviceWhite[0];

			int chan = (int) device.Parameter["Channel"];
			bool hasUpdated = false;
			if (!device.HasData) {
				hasUpdated |= getNewLed(device, chan);
			}
			else if (frontEndUpdate || device.IsNew) {
				updateLed(device, chan);
			}

			Commands update = new Commands {
				new Command(channel, 0x04, (byte) chan),
				new Command(channel, CommandSize.CmdBlock, 0x07, 3)
			};

			Guid guid = device.Controller;
			if (guid != Guid.Empty) {
				Device sensor = Device.FromUdid(guid);
				if (sensor != null) {
					// An external sensor's temperature is pushed as 8.8 fixed point, rounded as
					// for fans, but not when ledWorkaround is on.
					if (!tempGuids.ContainsKey(guid) && !ledWorkaround) {
						short temp = (short)((double)sensor.Value * 256.0 + 0.5);
						update.Add(new Command(channel, 0x08, temp));
					}
				}
			}

			Returns returns;
			if (io.ReadWrite(out returns,
				update
				)) {
				string value = RgbString.FromRgb(returns[1].Data, 0, white); // unlinearize
				hasUpdated |= device.Value != value;
				device.Value = value;
			}

			return hasUpdated;
		}

		/// <summary>
		/// Selects the sensor channel and reads an 8.8 word; for example, raw 1280 / 256 = 5.0,
		/// which is kept.
		/// </summary>
		private bool updateTempDevice(Device device, bool frontEndUpdate) {
			int chan = (int) device.Parameter["Channel"];

			Returns returns;
			if (!io.ReadWrite(out returns,
				new Command(channel, 0x0C, (byte) chan),
				new Command(channel, CommandSize.CmdWord, 0x0E)
				))
				return false;

			double temp = BitConverter.ToInt16(returns[1].Data, 0);
			temp /= 256.0;

			// Below 5.0 a new sensor is dropped as absent. An existing one is set to 0 with
			// DeviceNotPresent, and true is returned so the change is reported.
			if (temp < 5.0) {
				if (device.IsNew) {
					Device.Remove(device);
					return false;
				}
				else {
					device.Value = 0;
					device.Error = ErrorCode.DeviceNotPresent;
					return true;
				}
			}

			bool hasUpdated = (device.Value != temp);
			device.Error = ErrorCode.None;
			device.Value = temp;
			return hasUpdated;
		}

		public override bool Update(Device node, bool frontEndUpdate) {
			string name;
			Returns returns;
			bool hasUpdated = false;

			// Nodes with UpdatePending are skipped entirely.
			if (node.Error == ErrorCode.UpdatePending)
				return false;

			if (node.IsNew) {
				node.Error = ErrorCode.None;
				hasUpdated = true;
				ledWorkaround = (node.Version == "1.0.0");
				hasDcControl = node.Name.EndsWith("Mini Control");
				returns = null;
				// Up to 10 attempts to read the LED, temperature and fan counts; the exception
				// fires only when all of them fail.
				int tries = 10;
				bool okay = false;
				while (!okay) {
					okay = io.ReadWrite(out returns,
						new Command(channel, CommandSize.CmdBlock, 0x05, 1),
						new Command(channel, CommandSize.CmdBlock, 0x0D, 1),
						new Command(channel, CommandSize.CmdBlock, 0x11, 1)
						);
					tries--;
					if (tries <= 0) {
						break;
					}
				}

				if (!okay) {
					throw new Exception(node.Name + " at channel " + channel + " read/write failed after retring " + tries + " times");
				}

				chs_leds = returns[0].Data[0];
				chs_temp = returns[1].Data[0];
				chs_fans = returns[2].Data[0];

				// For example, "Corsair Commander Mini Control" becomes "Commander Mini " after
				// the trim and trailing space.
				name = node.Name.Replace("Corsair", "").Replace("Mini Control", "Mini").Trim() + " ";
				node.Parameter["Prefix"] = name;
			}
			else {
				name = ((string)node.Parameter["Prefix"]);
			}

			bool hasSinglePump = false;
			// A prefix starting with H and containing i gives the last fan channel to a pump
			// device instead of a fan.
			if (name.StartsWith("H") && name.Contains("i")) {
				hasSinglePump = true;
			}

			// CreateDevice runs on every Update; callbacks and map entries are added only while a
			// device is new.
			for (int k = 0; k < chs_temp; ++k) {
				int id = (node.Name == "Corsair Commander Mini Control") ? (4 - k) : (1 + k);
				string temp = name + "Temp";
				if (chs_temp > 1) {
					temp += " " + id.ToString();
				}
				Device temp_dev = node.CreateDevice(temp, k, DeviceType.Temp, new ParameterList { { "Channel", k } });
				if (temp_dev != null && temp_dev.IsNew) {
					temp_dev.AddCallback(
						root, updateTempDevice
					);
					if (!temp_dev.Removed) {
						tempGuids[temp_dev.Udid] = k;
						tempIndex[k] = temp_dev.Udid;
						hasUpdated = true;
					}
				}
			}

			for (int j = 0; j < chs_leds; ++j) {
				string led = name + "LED";
				if (chs_leds > 1) {
					led += " " + (1 + j).ToString();
				}
				Device led_dev = node.CreateDevice(led, j, DeviceType.Led, new ParameterList { { "Channel", j } });
				if (led_dev.IsNew) {
					led_dev.AddCallback(
						root, updateLedDevice
						);
					hasUpdated = true;
				}
			}
			for (int i = 0; i < chs_fans - (hasSinglePump ? 1 : 0); ++i) {
				string fan = name + "Fan";
				if (chs_fans > 1) {
					fan += " " + (1 + i).ToString();
				}
				Device dev = node.CreateDevice(fan, i, DeviceType.Fan, new ParameterList { { "Channel", i } });
				if (dev.IsNew) {
					dev.AddCallback(
						root, updateFanDevice
						);
					hasUpdated = true;
				}
			}

			if (hasSinglePump) {
				Device dev = node.CreateDevice(name + " Pump", 0, DeviceType.Pump, new ParameterList {
					// Some assumption that the pump is always the last fan controller
					{"Channel", chs_fans - 1 },
				});
				if (dev.IsNew) {
					dev.AddCallback(
						root, updateFanDevice
						);
					hasUpdated = true;
				}
			}

			return hasUpdated;
		}

		/// <summary>
		/// Firmware updates over this path always fail with this message.
		/// </summary>
		public override string UpdateNode(Action<int, string> notifyPercentDone, SRecord image) {
			return "Unable to update device over C-Link. Connect to USB first.";
		}

		public HydroNode (BackendPlugIn root, Device bridge, Device node, SimpleIO io, int channel) : base(root, bridge, node, io, channel) {
		}
	}
}
