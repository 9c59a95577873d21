/*
 * Tests the core helpers one at a time: device persistence through Settings, Settings reads and
 * writes, Ascii85, Compression, the Linear number format, TextObject conversions and Udid
 * generation. Device and Settings are static and shared, so tests that rely on a clean state clear
 * the device tree and registry themselves. The assembly attribute below turns off parallel test
 * runs for every test class, ClinkTests included.
 */
using System;
using System.Threading;
using BelmeVo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeVo.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Polls the device's Settings entry up to 100 times, 50 ms apart (about 5 seconds), and
        /// fails only if it is still empty, so the test does not depend on Save having written
        /// before it returns.
        /// </summary>
        internal static void WaitForSave(Device d)
        {
            string path = "Devices\\" + d.Udid;
            for (int i = 0; i < 100 && Settings.Get(path, "") == ""; i++)
            {
                Thread.Sleep(50);
            }
            Assert.NotEqual("", Settings.Get(path, ""));
        }

        [Fact]
        public void DeviceIsSavedAndRestored()
        {
            Settings.ClearDeviceTree();
            Device.Clear();
            // The same bridge name, node name and id, and device name and id are used again later,
            // which is what yields the same Udid.
            Device bridge = Device.GetBridge("Core test bridge");
            Device node = bridge.CreateNode("Core test node", 1, DeviceGroup.Cooling);
            Device fan = node.CreateDevice("Core test fan", 2, DeviceType.Fan, new ParameterList { { "Channel", 2 } });
            Assert.True(fan.IsNew);
            Assert.False(fan.HasData);
            fan.Mode = FanMode.Custom;
            fan.Parameter["CurveRpm"] = new double[] { 600, 900, 1200, 1500, 1800 };
            fan.Value = 1234;
            fan.Save();
            WaitForSave(fan);

            Device.Clear();
            // Clear marks every existing device removed; the old object is kept only for
            // comparison.
            Assert.True(fan.Removed);
            // Channel is not passed this time. It comes back from the saved entry along with mode
            // and curve, while Value is not restored and reads as empty.
            Device again = Device.GetBridge("Core test bridge").CreateNode("Core test node", 1, DeviceGroup.Cooling)
                .CreateDevice("Core test fan", 2, DeviceType.Fan);
            Assert.NotSame(fan, again);
            Assert.Equal(fan.Udid, again.Udid);
            Assert.True(again.HasData);
            Assert.Equal(FanMode.Custom, again.Mode);
            Assert.Equal(new double[] { 600, 900, 1200, 1500, 1800 }, (double[])again.Parameter["CurveRpm"]);
            Assert.Equal(2, (int)again.Parameter["Channel"]);
            Assert.Equal("", (string)again.Value);
            Assert.Same(again, Device.FromUdid(fan.Udid));

            // An entry that does not decode is dropped, and the device starts blank.
            Device.Clear();
            // The entry carries the Ascii85 marks, but its body does not decode.
            Settings.Set("Devices\\" + fan.Udid, "<~not a device~>");
            Device broken = Device.GetBridge("Core test bridge").CreateNode("Core test node", 1, DeviceGroup.Cooling)
                .CreateDevice("Core test fan", 2, DeviceType.Fan);
            Assert.False(broken.HasData);
            Assert.Equal(FanMode.Invalid, broken.Mode);
            Device.Clear();
        }

        [Fact]
        public void SettingsSetGetUnsetAndClearDeviceTree()
        {
            Settings.Set("Tests\\Level", 2.5);
            Assert.Equal("2.5", Settings.Get("Tests\\Level", "x"));
            // The same stored text reads as a string or as a double, depending on the type of the
            // default.
            Assert.Equal(2.5, Settings.Get("Tests\\Level", 0.0));
            Settings.Unset("Tests\\Level");
            // A missing value is written back as the default.
            Assert.Equal("7", Settings.Get("Tests\\Level", "7"));
            Assert.Equal("7", Settings.Get("Tests\\Level", ""));
            Settings.Set("Tests\\Level", "not a number");
            // Text that is not a number gives back the double default.
            Assert.Equal(1.5, Settings.Get("Tests\\Level", 1.5));

            Settings.Set("Devices\\Tests", "x");
            // ClearDeviceTree removes what is stored under Devices.
            Settings.ClearDeviceTree();
            Assert.Equal("", Settings.Get("Devices\\Tests", ""));
        }

        [Fact]
        public void Ascii85RoundTripsWithAndWithoutMarks()
        {
            byte[] data = { 0, 0, 0, 0, 1, 2, 3, 255, 254 };
            var marked = new Ascii85 { EnforceMarks = true };
            string text = marked.Encode(data);
            // The four leading zero bytes encode as the single character z, right after the <~
            // mark.
            Assert.StartsWith("<~z", text);
            Assert.EndsWith("~>", text);
            Assert.Equal(data, marked.Decode(text));
            // With EnforceMarks on, text without the leading <~ is rejected.
            Assert.Throws<Exception>(() => marked.Decode(text.Substring(2)));

            var plain = new Ascii85 { EnforceMarks = false };
            // The worked example of the format: "Man " is 9jqo^.
            Assert.Equal("9jqo^", plain.Encode(new byte[] { 77, 97, 110, 32 }));
            // A last group of n bytes takes n + 1 characters, so three bytes give four.
            Assert.Equal("9jqo", plain.Encode(new byte[] { 77, 97, 110 }));
            Assert.Equal(new byte[] { 77, 97, 110 }, plain.Decode("9jqo"));
            // Six characters leave one over after a group of five, and a single character cannot
            // stand for a byte, so decoding throws.
            Assert.Throws<Exception>(() => plain.Decode("9jqo^v"));
        }

        [Fact]
        public void CompressionRoundTrips()
        {
            string text = "Temperature 30.5, Fan 1200 rpm, Fan 1200 rpm, Fan 1200 rpm";
            string marked = Compression.Compress(text, true);
            Assert.StartsWith("<~", marked);
            Assert.Equal(text, Compression.Decompress(marked, true));
            string plain = Compression.Compress(text);
            Assert.False(plain.StartsWith("<~"));
            Assert.Equal(text, Compression.Decompress(plain));
        }

        [Fact]
        public void LinearBothWays()
        {
            // In Linear11, the top five bits are a signed exponent and the low eleven a signed
            // mantissa. 0xF810 has exponent -1 and mantissa 16, giving 8.0; 0xFFF0 has mantissa
            // 0x7F0 = -16, giving -8.0.
            Assert.Equal(8.0, Linear.ToFloat(0xF810));
            Assert.Equal(-8.0, Linear.ToFloat(0xFFF0));
            Assert.Equal(0.0, Linear.ToFloat(new byte[] { 1 }));
            // An odd mantissa is taken as it is: 0xC1 * 2^-1.
            Assert.Equal(96.5, Linear.ToFloat(0xF8C1));
            byte[] b = Linear.FromFloat(8.0, 1);
            // Bytes come low first, so 0xF810 is 10 F8.
            Assert.Equal(new byte[] { 0x10, 0xF8 }, b);
            Assert.Equal(8.0, Linear.ToFloat(b));
            Assert.Equal(-8.0, Linear.ToFloat(Linear.FromFloat(-8.0, 1)));
            // The mantissa saturates at 0x3FF.
            Assert.Equal(new byte[] { 0xFF, 0x03 }, Linear.FromFloat(5000, 0));
        }

        [Fact]
        public void TextObjectConversions()
        {
            TextObject empty = "";
            Assert.Equal(TextObject.Empty, empty);
            Assert.Equal(0, (int)empty);
            // Empty text casts to 0 as an int but to a null double array.
            Assert.Null((double[])empty);
            TextObject d = new double[] { 1.5, 2 };
            Assert.Equal(new double[] { 1.5, 2 }, (double[])d);
            // Empty arrays come back empty, and a pointer above 32 bits comes back whole.
            Assert.Empty((int[])(TextObject)new int[0]);
            Assert.Empty((byte[])(TextObject)new byte[0]);
            Assert.Empty((double[])(TextObject)new double[0]);
            Assert.Equal(new IntPtr(0x123456789L), (IntPtr)(TextObject)new IntPtr(0x123456789L));
            Assert.True((bool)(TextObject)"True");
            Assert.False((bool)(TextObject)"yes");
            // Conversions differ on bad text: bool gives false for anything but True, int gives 0,
            // and byte throws.
            Assert.Equal(0, (int)(TextObject)"abc");
            Assert.Throws<FormatException>(() => (byte)(TextObject)"abc");
            Guid g = Guid.NewGuid();
            Assert.Equal(g, (Guid)(TextObject)g);
            TextObject t = 5;
            // Update returns whether the value changed and stores the new one.
            Assert.False(t.Update(5));
            Assert.True(t.Update(6));
            Assert.Equal("6", (string)t);
        }

        [Fact]
        public void UdidIsStableAndMarked()
        {
            Guid parent = Udid.Generate("parent");
            Guid a = Udid.Generate("0Fan0", parent);
            Assert.Equal(a, Udid.Generate("0Fan0", parent));
            Assert.NotEqual(a, Udid.Generate("1Fan1", parent));
            Assert.NotEqual(a, Udid.Generate("0Fan0", Udid.Generate("other")));
            // For this id, byte 9 of the array form is checked to lie in 0x80 to 0xBF.
            byte b9 = a.ToByteArray()[9];
            Assert.InRange(b9, 0x80, 0xBF);
            // Giving no parent and giving Guid.Empty as the parent produce the same id.
            Assert.Equal(Udid.Generate("x"), Udid.Generate("x", Guid.Empty));
        }
    }
}
