/*
 * Runs the Clink plug-in against StandInBridge register maps. Each test writes register text to a
 * file, wraps the bridge in Hid and hands it to AddBridge while collecting every BackendEvent.
 * Discovery yields the bridge, nodes and devices; the tests then read device values and
 * parameters, send changes back through HandleFrontendEvents, and compare the bytes left in the
 * bridge's register map. Expected values are traced from the little-endian words and 8.8
 * fixed-point temperatures in the register text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelmeVo.PlugIns;
using Stubs;
using Xunit;

namespace BelmeVo.Tests
{
    public class ClinkTests
    {
        // Commander Mini (id 0x3D, firmware 1.0.6) on channel 0: one LED, two temperatures, two fans.
        internal const string CommanderMini = @"
0 00 3D
0 01 0610
0 05 01
0 0D 02
0 11 02
0 0E 001E           # 30.0 degrees, 8.8
0 12 8A             # fan detected, balanced, on temperature channel 0
0 13 80
0 14 B004
0 16 B004           # 1200 rpm
0 17 D007
0 19 58020003B004DC050807
0 1A 00140019001E00230028
0 06 00
0 07 FF0000
0 0B FF000000FF000000FF101010
0 09 001E00280032
0 0A 00FF00FFFF00FF0000
";

        // H80 (id 0x37, firmware 1.0.0) on channel 1: one temperature, a fan and the pump.
        internal const string H80 = @"
1 00 37
1 01 0010
1 07 0020           # 32.0 degrees
1 0B B004DC050000   # fans 1200, 1500, 0
1 0C DC05
1 0E 00000000
1 10 D007D0070000
1 13 00000000
1 20 8B0080009001   # fan 0: detected, 4-pin, balanced, temperature channel 0; duty 128, 400 rpm
1 23 58020003B004
1 26 DC050807
1 28 001400190023
1 2B 00280032
1 60 80             # pump detected
";

        /// <summary>
        /// Each call makes a new temporary file, so every bridge reads its own copy of the register
        /// text.
        /// </summary>
        internal static string Write(string registers)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, registers);
            return file;
        }

        internal static StandInBridge Bridge(string registers)
        {
            return new StandInBridge(Write(registers));
        }

        /// <summary>
        /// Subscribing before AddBridge is what catches discovery's New events; later events keep
        /// being appended to the same list.
        /// </summary>
        internal static List<BackendPlugIn.EventArgs> Events(BackendPlugIn plugIn)
        {
            var events = new List<BackendPlugIn.EventArgs>();
            plugIn.BackendEvent += e => events.Add(e);
            return events;
        }

        /// <summary>
        /// Single throws when no event, or more than one, has the name, so a device raised twice
        /// fails the test.
        /// </summary>
        internal static BackendPlugIn.EventArgs Find(List<BackendPlugIn.EventArgs> events, string name)
        {
            return events.Single(e => e.Device.Name == name);
        }

        /// <summary>
        /// Hands back the device and its Update delegate with reason Updated, as a frontend change
        /// would, so the plug-in writes the device's current mode and parameters to the node.
        /// </summary>
        internal static void Change(BackendPlugIn plugIn, BackendPlugIn.EventArgs e)
        {
            plugIn.HandleFrontendEvents(new BackendPlugIn.EventArgs(plugIn, e.Device, BackendPlugIn.EventArgs.UpdateReason.Updated, "", e.Update));
        }

        /// <summary>
        /// Uppercase two-digit pairs with no separator, the form the expected register strings use.
        /// </summary>
        internal static string Hex(IEnumerable<byte> bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so the saved device tree and the device
        /// registry are cleared before every test.
        /// </summary>
        public ClinkTests()
        {
            Settings.ClearDeviceTree();
            Device.Clear();
        }

        [Fact]
        public void DiscoveryMakesBridgesNodesAndDevices()
        {
            var clink = new Clink();
            var events = Events(clink);
            // Both maps sit behind one bridge with the C-Link product id: Commander Mini on
            // channel 0 and H80 on channel 1.
            Assert.True(clink.AddBridge(new Hid(Bridge(CommanderMini + H80), 0x0C04, 64), "cooling"));
            // 0x1C0B is a power-supply id, so the bridge's channel 0 is expected to come up as a
            // PSU node named by the model it reports.
            Assert.True(clink.AddBridge(new Hid(Bridge("0 9A 524D373530690A\n0 D8 01"), 0x1C0B, 64), "psu"));

            Assert.All(events, e => Assert.Equal(BackendPlugIn.EventArgs.UpdateReason.New, e.Reason));
            // A node is raised after the devices its first update makes.
            Assert.Equal(new[] { "C-Link Bridge", "Commander Mini Temp 4", "Commander Mini Temp 3", "Commander Mini LED",
                "Commander Mini Fan 1", "Commander Mini Fan 2", "Corsair Commander Mini Control", "H80  Temp 1", "H80  Fan 1", "H80  Pump",
                "Corsair H80", "PMBus Bridge" }, events.Take(12).Select(e => e.Device.Name));
            // The bridge event carries no Update; every device under a node does, as the next line
            // checks.
            Assert.Null(events[0].Update);
            Assert.All(events.Where(e => e.Device.Class != DeviceClass.Bridge), e => Assert.NotNull(e.Update));

            Device mini = Find(events, "Corsair Commander Mini Control").Device;
            // Register 0x01 holds 06 10 and reads as 1.0.6; the H80's 00 10 reads as 1.0.0.
            Assert.Equal("1.0.6", mini.Version);
            Assert.Equal(0x3D, (int)mini.Parameter["NodeID"]);
            Assert.Equal(DeviceGroup.Cooling, mini.Group);
            Assert.Equal("1.0.0", Find(events, "Corsair H80").Device.Version);
            // The power supply node is named by the model it reports, and gets its rails.
            Assert.Contains(events, e => e.Device.Name == "RM750i" && e.Device.Group == DeviceGroup.PSU);
            Assert.Contains(events, e => e.Device.Name == "RM750i 12V");
            Assert.True(Device.BridgeExists("psu"));
        }

        [Fact]
        public void HydroNodeReadsAndWritesFansAndLeds()
        {
            var clink = new Clink();
            var events = Events(clink);
            StandInBridge bridge = Bridge(CommanderMini);
            clink.AddBridge(new Hid(bridge, 0x0C04, 64), "hydro");
            var registers = bridge.Channels[0];

            // Register 0x0E holds 00 1E, the word 0x1E00, and 0x1E00 / 256 = 30.0.
            Device temp = Find(events, "Commander Mini Temp 4").Device;
            Assert.Equal(30.0, (double)temp.Value);
            Assert.Equal(ErrorCode.None, temp.Error);
            var fan = Find(events, "Commander Mini Fan 1");
            Assert.Equal(1200.0, (double)fan.Device.Value);
            Assert.Equal(FanMode.Balanced, fan.Device.Mode);
            // MaxRpm comes from 0x17 (D0 07, 0x07D0 = 2000) and CurveRpm from the five words of
            // 0x19, 0x0258 = 600 up to 0x0708 = 1800.
            Assert.Equal(2000.0, (double)fan.Device.Parameter["MaxRpm"]);
            Assert.Equal(new double[] { 600, 768, 1200, 1500, 1800 }, (double[])fan.Device.Parameter["CurveRpm"]);
            Assert.Equal(temp.Udid, fan.Device.Controller);
            Assert.Equal("DC", (string)fan.Device.Parameter["PinMode"]);

            fan.Device.Mode = FanMode.Custom;
            fan.Device.Parameter["CurveRpm"] = new double[] { 500, 700, 900, 1100, 1300 };
            Change(clink, fan);
            // Custom mode is stored as 0x0E without the 0x80 bit that was read. The new curve goes
            // to 0x19 as 500 = F4 01 up to 1300 = 14 05, and the temperature points in 0x1A stay
            // as they were.
            Assert.Equal("0E", Hex(registers[0x12]));
            Assert.Equal("F401BC0284034C041405", Hex(registers[0x19]));
            Assert.Equal("00140019001E00230028", Hex(registers[0x1A]));

            fan.Device.Mode = FanMode.Pwm;
            fan.Device.Parameter["TargetPwm"] = 50.0;
            Change(clink, fan);
            Assert.Equal("02", Hex(registers[0x12]));
            // 50 percent is expected as duty 0x7F.
            Assert.Equal("7F", Hex(registers[0x13]));
            fan.Device.Mode = FanMode.Rpm;
            fan.Device.Parameter["TargetRpm"] = 1500.5;
            Change(clink, fan);
            Assert.Equal("04", Hex(registers[0x12]));
            // 1500.5 rpm is written as 0x05DC = 1500, with the fraction dropped.
            Assert.Equal("DC05", Hex(registers[0x14]));

            var led = Find(events, "Commander Mini LED");
            Assert.Equal("#FF0000", (string)led.Device.Value);
            // 0x07 holds the current colour and 0x0B holds four three-byte colours, which come
            // back as the cycle steps.
            Assert.Equal(new[] { "#FF0000", "#00FF00", "#0000FF", "#101010" }, (string[])led.Device.Parameter["CycleStep"]);
            led.Device.Parameter["Mode"] = 2;
            led.Device.Parameter["CycleStep"] = new[] { "#00FF00", "#0000FF", "#FF0000", "#000000" };
            Change(clink, led);
            // Mode 2 is expected as 0x8B in 0x06, with the four new steps packed into 0x0B.
            Assert.Equal("8B", Hex(registers[0x06]));
            Assert.Equal("00FF000000FFFF0000000000", Hex(registers[0x0B]));
            led.Device.Parameter["Mode"] = 3;
            led.Device.Controller = temp.Udid;
            Change(clink, led);
            // Mode 3 with a temperature sensor as controller gives 0xC0. The gradient points 30,
            // 40 and 50 (8.8 words in 0x09) are written back unchanged.
            Assert.Equal("C0", Hex(registers[0x06]));
            Assert.Equal("001E00280032", Hex(registers[0x09]));

            // Later polls follow the registers.
            registers[0x16] = new byte[] { 0x20, 0x03 };
            // Update polls the node again; 0x16 now holds 0x0320 = 800 rpm.
            Assert.True(fan.Update(fan.Device, false));
            Assert.Equal(800.0, (double)fan.Device.Value);

            // Firmware 1.0.0 gets the gradient colour from the host, as a fixed colour: above the
            // highest point, the highest colour.
            var old = new Clink();
            var oldEvents = Events(old);
            StandInBridge oldBridge = Bridge(CommanderMini.Replace("0 01 0610", "0 01 0010"));
            old.AddBridge(new Hid(oldBridge, 0x0C04, 64), "hydro 1.0.0");
            var oldLed = Find(oldEvents, "Commander Mini LED");
            oldLed.Device.Parameter["Mode"] = 3;
            oldLed.Device.Parameter["TempColor_Temp"] = new double[] { 10, 20, 25 };
            oldLed.Device.Controller = Find(oldEvents, "Commander Mini Temp 4").Device.Udid;
            // The sensor reads 30.0, above the last point 25, so the third colour of 0x0A, FF0000,
            // is sent as a fixed colour: mode 00 in 0x06, and in 0x0B FF0000 followed by zeros.
            Change(old, oldLed);
            Assert.Equal("00", Hex(oldBridge.Channels[0][0x06]));
            Assert.Equal("FF0000000000000000000000", Hex(oldBridge.Channels[0][0x0B]));
        }

        [Fact]
        public void HydroNodeDropsColdNewSensorsAndAddsThePump()
        {
            var clink = new Clink();
            var events = Events(clink);
            // Id 0x3C gives an H100i, and 0x0E becomes 00 04, 0x0400 / 256 = 4.0 degrees. The test
            // expects no temperature device, a pump, and only the first fan.
            string h100i = CommanderMini.Replace("0 00 3D", "0 00 3C").Replace("0 0E 001E", "0 0E 0004");
            clink.AddBridge(new Hid(Bridge(h100i), 0x0C04, 64), "cold");
            Assert.DoesNotContain(events, e => e.Device.Type == DeviceType.Temp);
            Assert.Contains(events, e => e.Device.Name == "H100i  Pump" && e.Device.Type == DeviceType.Pump);
            Assert.Contains(events, e => e.Device.Name == "H100i Fan 1");
            Assert.DoesNotContain(events, e => e.Device.Name == "H100i Fan 2");
        }

        [Fact]
        public void MantaNodeReadsBlocksAndWritesModesAndCurves()
        {
            var clink = new Clink();
            var events = Events(clink);
            StandInBridge bridge = Bridge(H80);
            clink.AddBridge(new Hid(bridge, 0x0C04, 64), "manta");
            // The H80 is on channel 1, so its writes land in that map.
            var registers = bridge.Channels[1];

            Device temp = Find(events, "H80  Temp 1").Device;
            Assert.Equal(32.0, (double)temp.Value);
            var fan = Find(events, "H80  Fan 1");
            Assert.Equal(FanMode.Balanced, fan.Device.Mode);
            Assert.Equal("4-Pin", (string)fan.Device.Parameter["PinMode"]);
            // 0x20 is read as three words: mode 0x008B, duty 0x0080 = 128, and 0x0190 = 400 rpm as
            // TargetRpm.
            Assert.Equal(400, fan.Device.Get<int>(DeviceParam.TargetRpm));
            // The five curve temperatures are read across 0x28 (three words) and 0x2B (two words):
            // 20, 25, 35, 40, 50.
            Assert.Equal(new double[] { 20, 25, 35, 40, 50 }, (double[])fan.Device.Parameter["CurveTemp"]);
            Assert.Equal(temp.Udid, fan.Device.Controller);
            Assert.Equal(FanMode.Maximum, Find(events, "H80  Pump").Device.Mode);
            Assert.DoesNotContain(events, e => e.Device.Name == "H80  Fan 2");

            fan.Device.Mode = FanMode.Custom;
            fan.Device.Parameter["CurveTemp"] = new double[] { 30, 35, 40, 45, 60 };
            Change(clink, fan);
            // The bridge stores a write under the register it starts at. The whole five-point
            // curve therefore lands in 0x23 and 0x28 alone, while 0x26 and 0x2B keep their old
            // bytes.
            Assert.Equal("0E00", Hex(registers[0x20]));
            Assert.Equal("58020003B004DC050807", Hex(registers[0x23]));
            Assert.Equal("001E00230028002D003C", Hex(registers[0x28]));

            fan.Device.Mode = FanMode.Rpm;
            fan.Device.Parameter["TargetRpm"] = 900;
            Change(clink, fan);
            Assert.Equal("0400", Hex(registers[0x20]));
            // 900 rpm goes to 0x22 as 0x0384, and the mode word becomes 0x0004.
            Assert.Equal("8403", Hex(registers[0x22]));
        }
    }
}
