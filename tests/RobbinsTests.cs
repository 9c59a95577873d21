using System;
using System.IO;
using System.Linq;
using BelmeVo.PlugIns;
using Xunit;
using static BelmeVo.Tests.ClinkTests;

namespace BelmeVo.Tests
{
    public class RobbinsTests
    {
        private readonly string supply = Path.GetTempFileName();

        public RobbinsTests()
        {
            Settings.ClearDeviceTree();
            Device.Clear();
            Environment.SetEnvironmentVariable("USBROBBINS_FILE", supply);
        }

        [Fact]
        public void RobbinsMakesTheSupplyOnceAndPollsIt()
        {
            var robbins = new Robbins();
            var events = Events(robbins);
            File.WriteAllText(supply, "present 0\n");
            Assert.False(robbins.CheckForNewHardware());
            Assert.Empty(events);

            File.WriteAllText(supply, "present 1\ncurrent 12.5\nrpm 900\nversion 1.0.4\n");
            Assert.True(robbins.CheckForNewHardware());
            Assert.False(robbins.CheckForNewHardware());
            Assert.Equal(new[] { "RM USB Integrated Bridge", "RM PSU", "RM PSU 12V Current", "RM PSU Fan" }, events.Select(e => e.Device.Name));
            var node = Find(events, "RM PSU");
            Assert.Equal(DeviceGroup.PSU, node.Device.Group);
            Assert.Equal("1.0.4", node.Device.Version);
            var current = Find(events, "RM PSU 12V Current");
            var fan = Find(events, "RM PSU Fan");
            Assert.Equal(12.5, (double)current.Device.Value);
            Assert.Equal(900.0, (double)fan.Device.Value);

            File.WriteAllText(supply, "present 1\ncurrent 10.25\nrpm 0\n");
            Assert.False(node.Update(node.Device, false));
            Assert.True(current.Update(current.Device, false));
            Assert.True(fan.Update(fan.Device, false));
            Assert.Equal(10.25, (double)current.Device.Value);
            Assert.Equal(0.0, (double)fan.Device.Value);
        }

        [Fact]
        public void AFailedReadKeepsTheLastValue()
        {
            var robbins = new Robbins();
            var events = Events(robbins);
            File.WriteAllText(supply, "present 1\ncurrent 8\nrpm 700\n");
            robbins.CheckForNewHardware();
            var node = Find(events, "RM PSU");
            var current = Find(events, "RM PSU 12V Current");

            File.WriteAllText(supply, "present 1\nrpm 700\n");
            node.Update(node.Device, false);
            Assert.False(current.Update(current.Device, false));
            Assert.Equal(8.0, (double)current.Device.Value);
        }
    }
}
