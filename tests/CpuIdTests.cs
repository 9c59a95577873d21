using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelmeVo.PlugIns;
using Xunit;

namespace BelmeVo.Tests
{
    public class CpuIdTests
    {
        internal static T WaitFor<T>(Func<T> find, int seconds = 10) where T : class
        {
            T found = null;
            for (int i = 0; i < seconds * 20 && (found = find()) == null; i++)
            {
                Thread.Sleep(50);
            }
            return found;
        }

        [Fact]
        public void CpuIdMakesThisMachinesLoadDevice()
        {
            var cpuId = new CpuId();
            var events = new List<BackendPlugIn.EventArgs>();
            cpuId.BackendEvent += e => { lock (events) events.Add(e); };
            Assert.True(cpuId.CheckForNewHardware());
            Assert.False(cpuId.CheckForNewHardware());

            BackendPlugIn.EventArgs load = WaitFor(() => { lock (events) return events.FirstOrDefault(e => e.Device.Type == DeviceType.Percent); });
            Assert.NotNull(load);
            Assert.Equal(BackendPlugIn.EventArgs.UpdateReason.New, load.Reason);
            Assert.EndsWith(" Load", load.Device.Name);
            Assert.Equal(DeviceGroup.CPU, Device.FromUdid(load.Device.Parent).Group);

            // Keeps a core busy so that the next visit of the sensor thread sees the load move.
            bool done = false;
            new Thread(() => { while (!done) { } }) { IsBackground = true }.Start();
            Assert.NotNull(WaitFor(() => load.Device.UpToDate ? null : load.Device));
            done = true;
            Assert.True(load.Update(load.Device, false));
            Assert.False(load.Update(load.Device, false));
            Assert.InRange((double)load.Device.Value, 0.0, 100.0);
            Assert.Equal(Environment.ProcessorCount, ((double[])load.Device.Parameter["Loads"]).Length);
        }
    }
}
