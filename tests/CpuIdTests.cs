/*
 * Tests the CpuId plug-in against a fake sysfs tree built in a temporary folder that SYSFS_ROOT
 * points to. The plug-in's devices arrive through BackendEvent from the sensor thread, so the test
 * gathers them under a lock and waits for each one. It then changes sensor files, keeps a core
 * busy, and checks that every watched device is marked changed again and reported once by
 * updateOhmDevice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelmeVo.PlugIns;
using Xunit;

namespace BelmeVo.Tests
{
    public class CpuIdTests
    {
        /// <summary>
        /// Calls find up to seconds * 20 times, 50 ms apart (200 tries, about 10 s, by default),
        /// and returns null if nothing turned up.
        /// </summary>
        internal static T WaitFor<T>(Func<T> find, int seconds = 10) where T : class
        {
            T found = null;
            for (int i = 0; i < seconds * 20 && (found = find()) == null; i++)
            {
                Thread.Sleep(50);
            }
            return found;
        }

        private static void WriteFile(string folder, string name, string text)
        {
            Directory.CreateDirectory(folder);
            // Each value gets a trailing newline, so the code reading it has to cope with one.
            File.WriteAllText(Path.Combine(folder, name), text + "\n");
        }

        [Fact]
        public void CpuIdReportsLoadTemperaturesAndGpusFromSysfs()
        {
            // A sysfs with a CPU temperature that reads 0 and an AMD GPU with a temperature and a fan.
            string sys = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string cpu = Path.Combine(sys, "class", "hwmon", "hwmon0"), gpu = Path.Combine(sys, "class", "hwmon", "hwmon1");
            WriteFile(cpu, "name", "k10temp");
            WriteFile(cpu, "temp1_label", "Tctl");
            WriteFile(cpu, "temp1_input", "0");
            WriteFile(gpu, "name", "amdgpu");
            WriteFile(gpu, "temp1_input", "60000");
            WriteFile(gpu, "fan1_input", "1500");
            WriteFile(Path.Combine(sys, "class", "hwmon", "hwmon2"), "name", "amdgpu");
            // The variable is process-wide, so it is cleared in finally to keep other tests on the
            // real tree.
            Environment.SetEnvironmentVariable("SYSFS_ROOT", sys);
            try
            {
                var cpuId = new CpuId();
                var events = new List<BackendPlugIn.EventArgs>();
                cpuId.BackendEvent += e => { lock (events) events.Add(e); };
                Assert.True(cpuId.CheckForNewHardware());
                // A second call finds openHardware already set and raises nothing new.
                Assert.False(cpuId.CheckForNewHardware());
                // Events come in on another thread, so each search reads the list under the same
                // lock the handler takes.
                Func<Func<Device, bool>, Device> find = match => WaitFor(() => { lock (events) return events.Select(e => e.Device).FirstOrDefault(match); });

                Device load = find(d => d.Type == DeviceType.Percent);
                Assert.EndsWith(" Load", load.Name);
                Assert.Equal(DeviceGroup.CPU, Device.FromUdid(load.Parent).Group);
                Device cpuTemp = find(d => d.Type == DeviceType.Temp && d.Parent == Device.FromUdid(load.Parent).Udid);
                // The load device names the CPU temperature device as its controller by Udid.
                Assert.Equal(cpuTemp.Udid, (Guid)load.Parameter["Controller"]);
                Device gpuNode = find(d => d.Class == DeviceClass.Node && d.Name == "amdgpu");
                Assert.Equal(DeviceGroup.GPU, gpuNode.Group);
                // A second GPU of the same kind is a node of its own.
                Assert.NotNull(find(d => d.Class == DeviceClass.Node && d.Name == "amdgpu 2"));
                Device gpuTemp = find(d => d.Type == DeviceType.Temp && d.Parent == gpuNode.Udid);
                Device fan = find(d => d.Type == DeviceType.Fan && d.Parent == gpuNode.Udid);
                Assert.Equal(60.0, (double)gpuTemp.Value);
                Assert.Equal(1500.0, (double)fan.Value);
                Assert.True((bool)fan.Parameter["Detected"]);
                foreach (Device d in new[] { load, gpuTemp, fan })
                {
                    // Clearing the changed mark here means the waits below see only changes made
                    // after the files are rewritten.
                    cpuId.updateOhmDevice(d, false);
                }

                // Changed inputs, and a core kept busy so that the load moves, show on a later
                // visit of the sensor thread; a new temperature is averaged with the last one.
                WriteFile(gpu, "temp1_input", "55000");
                WriteFile(gpu, "fan1_input", "1800");
                bool done = false;
                // Spins until done so that at least one core has load the sensor thread can
                // measure.
                new Thread(() => { while (!done) { } }) { IsBackground = true }.Start();
                foreach (Device d in new[] { load, gpuTemp, fan })
                {
                    // UpToDate turns false once the sensor thread marked d changed; a null result
                    // means the wait timed out.
                    Assert.NotNull(WaitFor(() => d.UpToDate ? null : d));
                    Assert.True(cpuId.updateOhmDevice(d, false));
                }
                done = true;
                // Averaging the old 60 with the new 55 gives (60 + 55) / 2 = 57.5, the upper
                // bound; later visits bring it closer to 55.
                Assert.InRange((double)gpuTemp.Value, 55.0, 57.5);
                // MaxRpm is expected to follow the new, higher reading.
                Assert.Equal(1800.0, (double)fan.Parameter["MaxRpm"]);
                Assert.InRange((double)load.Value, 0.0, 100.0);
                Assert.Equal(Environment.ProcessorCount, ((double[])load.Parameter["Loads"]).Length);
                // A temperature that reads 0 is a sensor that is not there.
                Assert.Equal(ErrorCode.DeviceNotPresent, cpuTemp.Error);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SYSFS_ROOT", null);
                Directory.Delete(sys, true);
            }
        }
    }
}
