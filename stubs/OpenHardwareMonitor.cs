// Stand-in for the OpenHardwareMonitor library (OpenHardwareMonitor.Hardware), which cannot be had
// here. Only what OpenHardware.cs calls. It reads this machine for real: CPU load per core and in
// total from /proc/stat, the CPU name from /proc/cpuinfo, and from sysfs the CPU temperatures
// (coretemp or k10temp hwmon, else the thermal zones) and the GPUs: each hwmon named amdgpu or
// radeon is a GpuAti, nouveau a GpuNvidia, with its temp*_input and fan*_input as sensors.
// sysfs is read under the directory SYSFS_ROOT names, /sys when it is unset.
// A CPU whose vendor is not GenuineIntel is reported as "amdcpu", the other kind the caller knows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace OpenHardwareMonitor.Hardware
{
    /// <summary>
    /// Only five kinds here, while the real library also has kinds such as RAM and HDD, which this
    /// stub never reports.
    /// </summary>
    public enum HardwareType { Mainboard, SuperIO, CPU, GpuNvidia, GpuAti }

    /// <summary>
    /// Only four kinds here, so voltage, power and the other sensor kinds of the real library never
    /// appear.
    /// </summary>
    public enum SensorType { Load, Clock, Temperature, Fan }

    public delegate void HardwareEventHandler(IHardware hardware);

    public interface IParameter { }

    public interface IControl { }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        Identifier Identifier { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        string GetReport();
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        IHardware Hardware { get; }
        SensorType SensorType { get; }
        string Name { get; }
        int Index { get; }
        float? Value { get; }
        float? Max { get; }
        void Accept(IVisitor visitor);
    }

    public class Identifier
    {
        private readonly string[] parts;

        public Identifier(params string[] parts)
        {
            this.parts = parts;
        }

        public override string ToString()
        {
            return "/" + string.Join("/", parts);
        }
    }

    public class Sensor : ISensor
    {
        private float? value;

        public Sensor(IHardware hardware, SensorType type, string name, int index)
        {
            Hardware = hardware;
            SensorType = type;
            Name = name;
            Index = index;
        }

        public IHardware Hardware { get; }
        public SensorType SensorType { get; }
        public string Name { get; }
        public int Index { get; }
        public float? Max { get; private set; }

        public float? Value
        {
            get { return value; }
            // Only Max is tracked here. The real sensor also keeps a minimum and a history of
            // values.
            set
            {
                this.value = value;
                if (value.HasValue && (!Max.HasValue || value > Max))
                {
                    Max = value;
                }
            }
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitSensor(this);
        }
    }

    internal static class SysFs
    {
        /// <summary>
        /// A path under the sysfs root: SYSFS_ROOT when it is set, else /sys.
        /// </summary>
        internal static string Path(params string[] parts)
        {
            return System.IO.Path.Combine(new[] { Environment.GetEnvironmentVariable("SYSFS_ROOT") ?? "/sys" }.Concat(parts).ToArray());
        }

        internal static string[] Directories(string dir, string pattern = "*")
        {
            return Directory.Exists(dir) ? Directory.GetDirectories(dir, pattern).OrderBy(d => d).ToArray() : new string[0];
        }

        internal static string ReadText(string file)
        {
            try
            {
                return File.ReadAllText(file).Trim();
            }
            catch (IOException)
            {
                return "";
            }
            catch (UnauthorizedAccessException)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads each sensor's input file, divided by scale; an unreadable one keeps its value.
        /// </summary>
        internal static void Read(IEnumerable<Tuple<Sensor, string>> inputs, double scale)
        {
            foreach (var input in inputs)
            {
                double value;
                if (double.TryParse(ReadText(input.Item2), out value))
                {
                    input.Item1.Value = (float)(value / scale);
                }
            }
        }
    }

    /// <summary>
    /// A GPU driven by amdgpu, radeon or nouveau, read from its hwmon directory.
    /// </summary>
    public class HwmonGPU : IHardware
    {
        private readonly List<Tuple<Sensor, string>> temperatures = new List<Tuple<Sensor, string>>();
        private readonly List<Tuple<Sensor, string>> fans = new List<Tuple<Sensor, string>>();

        internal static List<IHardware> Find()
        {
            List<IHardware> gpus = new List<IHardware>();
            int ati = 0, nvidia = 0;
            foreach (string dir in SysFs.Directories(SysFs.Path("class", "hwmon")))
            {
                string driver = SysFs.ReadText(System.IO.Path.Combine(dir, "name"));
                if (driver == "amdgpu" || driver == "radeon")
                {
                    gpus.Add(new HwmonGPU(dir, driver, HardwareType.GpuAti, new Identifier("atigpu", (ati++).ToString())));
                }
                else if (driver == "nouveau")
                {
                    gpus.Add(new HwmonGPU(dir, driver, HardwareType.GpuNvidia, new Identifier("nvidiagpu", (nvidia++).ToString())));
                }
            }
            return gpus;
        }

        private HwmonGPU(string dir, string driver, HardwareType type, Identifier identifier)
        {
            // The driver, and the PCI vendor and device ids where the hwmon's device gives them.
            string ids = SysFs.ReadText(System.IO.Path.Combine(dir, "device", "vendor")) + ":" + SysFs.ReadText(System.IO.Path.Combine(dir, "device", "device"));
            Name = ids == ":" ? driver : driver + " " + ids;
            HardwareType = type;
            Identifier = identifier;
            foreach (string input in Directory.GetFiles(dir, "temp*_input").OrderBy(f => f))
            {
                string label = SysFs.ReadText(input.Replace("_input", "_label"));
                temperatures.Add(Tuple.Create(new Sensor(this, SensorType.Temperature, label == "" ? "GPU Core" : label, temperatures.Count), input));
            }
            foreach (string input in Directory.GetFiles(dir, "fan*_input").OrderBy(f => f))
            {
                fans.Add(Tuple.Create(new Sensor(this, SensorType.Fan, "GPU Fan", fans.Count), input));
            }
            Update();
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public Identifier Identifier { get; }
        public IHardware[] SubHardware { get { return new IHardware[0]; } }
        public ISensor[] Sensors { get { return temperatures.Concat(fans).Select(t => t.Item1).ToArray(); } }

        public void Update()
        {
            SysFs.Read(temperatures, 1000.0);
            SysFs.Read(fans, 1.0);
        }

        public string GetReport()
        {
            return "Name: " + Name + "\nIdentifier: " + Identifier + "\n";
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }

    public class Computer : IComputer
    {
        private readonly List<IHardware> hardware = new List<IHardware>();

        /// <summary>
        /// MainboardEnabled, HDDEnabled and RAMEnabled are stored but Open ignores them. The real
        /// Computer adds mainboard, drive and memory hardware when they are set.
        /// </summary>
        public bool MainboardEnabled { get; set; }
        public bool HDDEnabled { get; set; }
        public bool RAMEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public bool CPUEnabled { get; set; }

        public event HardwareEventHandler HardwareAdded;

        public void Open()
        {
            if (CPUEnabled && File.Exists("/proc/stat"))
            {
                IHardware cpu = CPU.GenericCPU.Create();
                hardware.Add(cpu);
                HardwareAdded?.Invoke(cpu);
            }
            if (GPUEnabled)
            {
                foreach (IHardware gpu in HwmonGPU.Find())
                {
                    hardware.Add(gpu);
                    HardwareAdded?.Invoke(gpu);
                }
            }
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware h in hardware.ToArray())
            {
                h.Accept(visitor);
            }
        }
    }
}

namespace OpenHardwareMonitor.Hardware.CPU
{
    public class GenericCPU : IHardware
    {
        private readonly List<Sensor> loads = new List<Sensor>();
        private readonly List<Tuple<Sensor, string>> temperatures = new List<Tuple<Sensor, string>>();
        private long[][] lastTicks;

        internal static GenericCPU Create()
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && !info.ContainsKey(line.Substring(0, colon).Trim()))
                {
                    info[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            string vendor = info.ContainsKey("vendor_id") ? info["vendor_id"] : "";
            string name = info.ContainsKey("model name") ? info["model name"]
                : info.ContainsKey("Hardware") ? info["Hardware"]
                : "CPU " + (info.ContainsKey("CPU implementer") ? info["CPU implementer"] + " " : "") + (info.ContainsKey("CPU part") ? info["CPU part"] : "");
            int family = info.ContainsKey("cpu family") ? int.Parse(info["cpu family"]) : 0;
            // Intel CPUs get the generic class here, where the real library builds an IntelCPU.
            // Only the identifier "intelcpu" tells them apart.
            if (vendor == "GenuineIntel")
            {
                return new GenericCPU(name, "intelcpu");
            }
            if (family == 0x0F)
            {
                return new AMD0FCPU(name);
            }
            if (family == 0x10)
            {
                return new AMD10CPU(name);
            }
            return new GenericCPU(name, "amdcpu");
        }

        protected GenericCPU(string name, string kind)
        {
            Name = name;
            Identifier = new Identifier(kind, "0");
            lastTicks = ReadTicks();
            for (int i = 1; i < lastTicks.Length; i++)
            {
                // One load sensor for each cpuN line of /proc/stat, numbered from 0, and the total
                // takes the next index even on a single core. The real library gives the total
                // index 0 and numbers the cores from 1.
                loads.Add(new Sensor(this, SensorType.Load, "CPU Core #" + i, i - 1));
            }
            loads.Add(new Sensor(this, SensorType.Load, "CPU Total", loads.Count));

            // coretemp (Intel) and k10temp (AMD) hwmon drivers, else the thermal zones.
            foreach (string dir in SysFs.Directories(SysFs.Path("class", "hwmon")))
            {
                string driver = SysFs.ReadText(Path.Combine(dir, "name"));
                if (driver != "coretemp" && driver != "k10temp")
                {
                    continue;
                }
                foreach (string input in Directory.GetFiles(dir, "temp*_input").OrderBy(f => f))
                {
                    string label = SysFs.ReadText(input.Replace("_input", "_label"));
                    if (label == "" || label.StartsWith("Package") || label == "Tctl" || label == "Tdie")
                    {
                        label = "CPU Package";
                    }
                    AddTemperature(label, input);
                }
            }
            if (temperatures.Count == 0)
            {
                foreach (string dir in SysFs.Directories(SysFs.Path("class", "thermal"), "thermal_zone*"))
                {
                    AddTemperature("CPU Package", Path.Combine(dir, "temp"));
                }
            }
            Update();
        }

        private void AddTemperature(string name, string file)
        {
            temperatures.Add(Tuple.Create(new Sensor(this, SensorType.Temperature, name, temperatures.Count), file));
        }

        /// <summary>
        /// The "cpu" lines of /proc/stat, the total first; per line the busy and the idle ticks.
        /// </summary>
        private static long[][] ReadTicks()
        {
            return File.ReadAllLines("/proc/stat").Where(l => l.StartsWith("cpu")).Select(l =>
            {
                long[] v = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
                long idle = v[3] + (v.Length > 4 ? v[4] : 0);
                return new long[] { v.Take(8).Sum() - idle, idle };
            }).ToArray();
        }

        public string Name { get; }
        public HardwareType HardwareType { get { return HardwareType.CPU; } }
        public Identifier Identifier { get; }
        public IHardware[] SubHardware { get { return new IHardware[0]; } }
        public ISensor[] Sensors { get { return loads.Concat(temperatures.Select(t => t.Item1)).ToArray(); } }

        public void Update()
        {
            long[][] ticks = ReadTicks();
            for (int i = 0; i < ticks.Length && i < lastTicks.Length; i++)
            {
                long busy = ticks[i][0] - lastTicks[i][0];
                long all = busy + ticks[i][1] - lastTicks[i][1];
                if (all > 0)
                {
                    // Line 0 is the total, which is the last load sensor.
                    loads[i == 0 ? loads.Count - 1 : i - 1].Value = 100f * busy / all;
                }
            }
            lastTicks = ticks;
            SysFs.Read(temperatures, 1000.0);
        }

        public string GetReport()
        {
            StringBuilder r = new StringBuilder();
            r.AppendLine("Name: " + Name);
            r.AppendLine("Identifier: " + Identifier);
            foreach (ISensor s in Sensors)
            {
                r.AppendLine(s.SensorType + " " + s.Name + ": " + s.Value);
            }
            return r.ToString();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }

    public class AMD0FCPU : GenericCPU
    {
        internal AMD0FCPU(string name) : base(name, "amdcpu") { }
    }

    public class AMD10CPU : GenericCPU
    {
        internal AMD10CPU(string name) : base(name, "amdcpu") { }
    }
}
