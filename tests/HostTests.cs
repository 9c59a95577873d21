using System;
using System.Collections.Generic;
using System.Linq;
using BelmeVo.PlugIns;
using Stubs;
using Xunit;
using static BelmeVo.Tests.ClinkTests;

namespace BelmeVo.Tests
{
    public class HostTests
    {
        private class Failing : BackendPlugIn
        {
            public override bool CheckForNewHardware()
            {
                RaiseBackendEvent(new EventArgs(this, Device.GetBridge("Failing"), EventArgs.UpdateReason.New, "", (d, f) => { throw new Exception("node stopped answering"); }));
                throw new Exception("bus gone");
            }

            public override void HandleFrontendEvents(EventArgs e)
            {
                throw new FormatException("no number");
            }
        }

        [Fact]
        public void HostPollsPassesChangesOnAndSavesThem()
        {
            Settings.ClearDeviceTree();
            Device.Clear();
            var clink = new Clink();
            var host = new BackendHost(new BackendPlugIn[] { new Failing(), clink });
            var events = new List<BackendPlugIn.EventArgs>();
            host.DeviceEvent += e => events.Add(e);
            string registers = Write(CommanderMini);
            StandInBridge bridge = new StandInBridge(registers);
            clink.AddBridge(new Hid(bridge, 0x0C04, 64), "host");
            Device fan = host.Devices.Single(d => d.Name == "Commander Mini Fan 1");
            Assert.Equal(1200.0, (double)fan.Value);

            bridge.Channels[0][0x16] = new byte[] { 0x20, 0x03 };
            events.Clear();
            host.Poll();
            Assert.Equal(800.0, (double)fan.Value);
            Assert.Contains(events, e => e.Device == fan && e.Reason == BackendPlugIn.EventArgs.UpdateReason.Updated);
            host.Poll();

            // A change the plug-in throws on is traced, and the host goes on.
            var trace = new System.IO.StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(trace);
            System.Diagnostics.Trace.Listeners.Add(listener);
            host.Change(host.Devices.First(d => d.Name == "Failing"));
            System.Diagnostics.Trace.Listeners.Remove(listener);
            Assert.Contains("E:Failing: no number", trace.ToString());

            fan.Mode = FanMode.Quiet;
            host.Change(fan);
            Assert.Equal("08", Hex(bridge.Channels[0][0x12]));
            CoreTests.WaitForSave(fan);

            Device.Clear();
            new Clink().AddBridge(new Hid(new StandInBridge(registers), 0x0C04, 64), "host");
            Device again = Device.FromUdid(fan.Udid);
            Assert.True(again.HasData);
            Assert.Equal(FanMode.Quiet, again.Mode);
            Device.Clear();
        }
    }
}
