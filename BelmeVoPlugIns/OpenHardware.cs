/*
 * Finds CPUs and GPUs through the OpenHardwareMonitor library on a background thread and mirrors
 * their temperature, fan and load sensors into Device nodes under a bridge device. The constructor
 * starts the thread, which opens a Computer. Each hardware item the Computer reports goes through
 * HardwareAdded, which names a group node and calls PopulateSensors to create child devices and
 * record each sensor-to-device pair in the visitor's SensorMap. Every 750 ms the thread walks the
 * hardware with UpdateVisitor, which refreshes readings, writes smoothed values into the mapped
 * devices and marks changed devices as not up to date. A static smoothed CPU load is shared
 * between the load and temperature handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using BelmeVo.PlugIns;
using OpenHardwareMonitor.Hardware;
using WMI = System.Management.ManagementObject;
using WMIS = System.Management.ManagementObjectSearcher;

namespace BelmeVo.PlugIns
{
    public class OpenHardware
    {
        /// <summary>
        /// Visitor passed to Computer.Accept on each polling pass; it updates every hardware item
        /// and copies the readings of sensors registered in SensorMap into their devices.
        /// </summary>
        public class UpdateVisitor : IVisitor
        {
            /// <summary>
            /// Smoothed CPU load shared by all visitor instances. The Load case writes it and the
            /// AMD10CPU temperature correction reads it, so the correction follows the load seen on
            /// earlier visits.
            /// </summary>
            static double load = 0;
            public void VisitComputer(IComputer computer)
            {
                computer.Traverse(this);
            }
            public void VisitHardware(IHardware hardware)
            {
                // Update runs before the sensors are visited so that VisitSensor reads this pass's
                // values; subhardware is then visited recursively.
                hardware.Update();
                foreach (IHardware subHardware in hardware.SubHardware) subHardware.Accept(this);
                foreach (ISensor sensor in hardware.Sensors) sensor.Accept(this);
            }

            /// <summary>
            /// Filled by BuildCpuModel and PopulateSensors; all load sensors of one CPU point to
            /// the same load device.
            /// </summary>
            public Dictionary<ISensor, Device> SensorMap = new Dictionary<ISensor, Device>();
            public Dictionary<Guid, OpenHardwareMonitor.Hardware.IControl> ControlMap = new Dictionary<Guid, OpenHardwareMonitor.Hardware.IControl>();
            public void VisitSensor(ISensor sensor)
            {
                // Sensors with no entry, or mapped to a null device or to a device whose Class is
                // not Device, are ignored.
                if (SensorMap.ContainsKey(sensor))
                {
                    Device node = SensorMap[sensor];
                    if (node != null && node.Class == DeviceClass.Device)
                    {
                        switch (sensor.SensorType)
                        {
                            case SensorType.Temperature:
                                Type h_type = sensor.Hardware.GetType();
                                double temp = sensor.Value ?? 0f;
                                // The previous value is captured before any change so that the
                                // averaging below can blend it with the new reading.
                                double old_temp = (double)node.Value;
                                if (h_type == typeof(OpenHardwareMonitor.Hardware.CPU.AMD10CPU))
                                {
                                    // The offset falls linearly with the smoothed load and is
                                    // clamped to 0..20: load 0 adds 20, load 50 adds 20 - 10 = 10,
                                    // and load 100 or more adds 0.
                                    temp += Math.Min(20, Math.Max(0, (20.0 - load / 5.0)));
                                }
                                else if (h_type == typeof(OpenHardwareMonitor.Hardware.CPU.AMD0FCPU))
                                {
                                    IHardware hw = sensor.Hardware;
                                    double[] temps;
                                    // On the first visit to an AMD0FCPU sensor, an array is seeded
                                    // from every temperature sensor of that hardware. Later visits
                                    // refresh only the slot at this sensor's Index, and the array
                                    // is kept in Parameter["Temps"] between passes.
                                    if (!node.Parameter.ContainsKey("Temps"))
                                    {
                                        List<ISensor> list = new List<ISensor>();
                                        foreach (ISensor s in hw.Sensors)
                                        {
                                            if (s.SensorType == SensorType.Temperature)
                                            {
                                                list.Add(s);
                                            }
                                        }
                                        temps = new double[list.Count];
                                        for (int i = 0; i < temps.Length; i++)
                                        {
                                            temps[i] = list[i].Value ?? 0f;
                                        }
                                    }
                                    else
                                    {
                                        temps = (double[])node.Parameter["Temps"];
                                        temps[sensor.Index] = sensor.Value ?? 0f;
                                    }

                                    double tempsum = 0;
                                    for (int s = 0; s < temps.Length; s++)
                                    {
                                        tempsum += temps[s];
                                    }
                                    // The device shows the mean over all cores; for example, 40,
                                    // 44 and 48 give 44.
                                    tempsum /= temps.Length;

                                    node.Parameter["Temps"] = temps;
                                    temp = tempsum;
                                }

                                bool change_temp = (node.Value != temp);
                                // A device still at 0 takes the reading directly. Otherwise, when
                                // change_temp is set, the value becomes the mean of the old and
                                // new readings (50 and 60 give 55), which damps sudden jumps.
                                if (((double)node.Value) == 0) node.Value = temp;
                                else if(change_temp) node.Value = (old_temp + temp) / 2;

                                // A value still at 0 after this step flags the device as not
                                // present.
                                if (((double)node.Value) == 0) node.Error = ErrorCode.DeviceNotPresent;
                                if (change_temp)
                                {
                                    // Clearing UpToDate is how a change is signalled to the rest
                                    // of the program; when nothing changed, the flag is left as it
                                    // was.
                                    node.UpToDate = false;
                                }

                                break;
                            case SensorType.Fan:
                                // A fan device is updated only when its RPM differs from the
                                // sensor's reading.
                                if (((double)node.Value) != (sensor.Value ?? 0f))
                                {
                                    node.Value = sensor.Value ?? 0f;
                                    // When the sensor reports no maximum, the current RPM is used
                                    // as MaxRpm. Detected is true for any nonzero RPM.
                                    node.Parameter["MaxRpm"] = sensor.Max ?? (double)node.Value;
                                    node.Parameter["Detected"] = node.Value != 0;
                                    node.UpToDate = false;
                                }
                                break;
                            case SensorType.Load:
                                double[] loads;
                                // The array is created by BuildCpuModel. Sensors whose Index lies
                                // past its end are skipped and never change the device.
                                loads = (double[])node.Parameter["Loads"];
                                if ( sensor.Index < loads.Length && (loads[sensor.Index] != (sensor.Value ?? 0f)))
                                {
                                    double sum = 0;
                                    double count = loads.Length;
                                    loads[sensor.Index] = sensor.Value ?? 0f;
                                    for(int i=0;i< count; i++)
                                    {
                                        sum += loads[i];
                                    }
                                    sum /= count;
                                    // The device gets the plain mean, while the shared load moves
                                    // three quarters of the way toward it: a load of 40 and a mean
                                    // of 80 give (40 + 240) / 4 = 70.
                                    load = (load + 3 * sum) / 4;
                                    
                                    node.Value = sum;
                                    node.Parameter["Loads"] = loads;
                                    node.UpToDate = false;
                                }
                            break;
                            default:
                                break;
                        }
                    }
                }
            }
            public void VisitParameter(IParameter parameter) { }
        }

        /// <summary>
        /// Static, so all instances share one Computer; each instance's thread assigns a new one
        /// when it starts.
        /// </summary>
        static OpenHardwareMonitor.Hardware.Computer computer;
        public Device CpuNode;
        private Device bridge;
        /// <summary>
        /// Receives the device callbacks and supplies pSDK for the AMD GPU names.
        /// </summary>
        private CpuId parentClass;
        /// <summary>
        /// Holds the load device created most recently; PopulateSensors links it to the CPU
        /// temperature device.
        /// </summary>
        private Device loadDevice;
        private UpdateVisitor updateVisitor = new UpdateVisitor();
        public string CpuName = "";

        /// <summary>
        /// Creates a device named prefix + " Load" and maps every load sensor of the CPU to it. The
        /// last load sensor collected is left out of the initial average and out of the Loads
        /// array: five load sensors give a four-slot array and a value equal to the mean of the
        /// first four. With zero or one sensor, the array is empty and the value is 0.
        /// </summary>
        private Device BuildCpuModel(IHardware hw_device, Device node, string prefix)
        {
            loadDevice = node.CreateDevice(prefix + " Load", 0, DeviceType.Percent);
            List<double> loads = new List<double>();
            foreach (ISensor sens in hw_device.Sensors)
            {
                if (sens.SensorType == SensorType.Load)
                {
                    loads.Add(sens.Value ?? 0f);
                    updateVisitor.SensorMap[sens] = loadDevice;
                }
            }

            double totalvalue = 0;

            double[] loadsArray = new double[Math.Max(loads.Count - 1, 0)];
            for (int i =0;i< loads.Count - 1; i++)
            {
                loadsArray[i] = loads[i];
                totalvalue += loads[i];
            }

            loadDevice.Value = totalvalue / Math.Max(loads.Count - 1, 1);
            loadDevice.Parameter["Loads"] = loadsArray;
            loadDevice.AddCallback(parentClass, parentClass.updateOhmDevice);
            return loadDevice;
        }

        /// <summary>
        /// Builds a text summary from the library report; a mainboard with an empty report falls
        /// back to its first SuperIO subhardware. Each marker cuts the text at its first
        /// occurrence, in this order, so only the part before every listed section survives. The
        /// result is compressed, or an empty string is returned when there is no report.
        /// </summary>
        private string getNodeInfo(IHardware hardware)
        {
            var str = hardware.GetReport();
            if (str == null || str.Length == 0)
            {
                if (hardware.HardwareType == HardwareType.Mainboard)
                {
                    foreach(IHardware subhardware in hardware.SubHardware)
                    {
                        if (subhardware.HardwareType == HardwareType.SuperIO)
                        {
                            str = subhardware.GetReport();
                            break;
                        }
                    }
                }
            }
            if (str != null && str.Length > 0)
            {
                if (str.Contains("SMBIOS Table"))
                {
                    str = str.Substring(0, str.IndexOf("SMBIOS Table"));
                }

                if (str.Contains("MSR Core"))
                {
                    str = str.Substring(0, str.IndexOf("MSR Core"));
                }

                if (str.Contains("CPUID Return Values"))
                {
                    str = str.Substring(0, str.IndexOf("CPUID Return Values"));
                }

                if (str.Contains("Environment Controller Registers"))
                {
                    str = str.Substring(0, str.IndexOf("Environment Controller Registers"));
                }

                if (str.Contains("Thermal Settings"))
                {
                    str = str.Substring(0, str.IndexOf("Thermal Settings"));
                }

                if (str.Contains("ID Description                        Raw Value"))
                {
                    str = str.Substring(0, str.IndexOf("ID Description                        Raw Value"));
                }

                if (str.Contains("AMD Display Library"))
                {
                    // Splits the text into blocks separated by blank lines. From the fourth block
                    // on, any block containing "isActive: 0" is emptied, so the first three blocks
                    // always stay. The non-empty blocks are then rejoined with blank lines.
                    var parts = str.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    for (int i = 3; i < parts.Count; i++)
                    {
                        if (parts[i].Contains("isActive: 0")) parts[i] = "";
                    }

                    str = "";
                    string prefix = "";
                    foreach (string part in parts)
                    {
                        if (part.Length > 0)
                        {
                            str += prefix;
                            str += part;
                            prefix = "\r\n\r\n";
                        }
                    }

                }

                str = str.Replace("\r\n\r\n\r\n", "\r\n\r\n");

                // Each Replace pass shortens runs of spaces (four become two, five become three),
                // so ten passes shrink long runs. The Trim calls strip leading and trailing
                // newlines and spaces.
                for(int i = 0; i < 10; i++)
                {
                    str = str.Trim('\r', '\n', ' ');
                    str = str.Trim('\r', '\n', ' ');
                    str = str.Replace("  ", " ");
                }
                return Compression.Compress(str, false);
            }
            return "";
        }
        /// <summary>
        /// Creates child devices under node for the temperature sensors and the non-CPU fan sensors
        /// of hw_device. Subhardware is handled first, with the same parent name and node, so its
        /// sensors land on the same group node.
        /// </summary>
        private void PopulateSensors(string parent_name, IHardware hw_device, Device node )
        {
            // Subhardware
            hw_device.Update();
            foreach (var subhardware in hw_device.SubHardware)
            {
                PopulateSensors(parent_name, subhardware, node);
            }

            string id = "";
            string name = "";
            // An identifier such as "/nvidiagpu/0" splits into "", "nvidiagpu" and "0"; the second
            // element selects the vendor case.
            string node_name = hw_device.Identifier.ToString().Split('/')[1];
            bool isCPU = false;
            switch (node_name)
            {
                case "atigpu":
                    id = parent_name.Replace("AMD","");
                    id = id.Replace("HD ", "HD\u00A0");
                    id = id.Replace("Series", "");
                    break;
                case "nvidiagpu":
                    id = parent_name.Replace("NVIDIA","");
                    id = id.Replace("GTX ", "GTX\u00A0");
                    id = id.Replace("GT ", "GT\u00A0");
                    id = id.Replace(" Ti", "\u00A0Ti");
                    break;
                case "intelcpu":
                    id = parent_name.Replace("Intel", "");
                    // For CPUs, this also builds the load device. isCPU changes how names are
                    // cleaned and excludes CPU fans.
                    BuildCpuModel(hw_device, node, id);
                    isCPU = true;
                    break;
                case "amdcpu":
                    id = parent_name.Replace("AMD", "");
                    BuildCpuModel(hw_device, node, id);
                    isCPU = true;
                    break;
                default:
                    break;
            }


            // A hash of the identifier string is mixed into each child index so that the same
            // sensor type and index on different hardware give different values.
            int node_id = hw_device.Identifier.ToString().GetHashCode();
            foreach (var sensor in hw_device.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Temperature:
                        // Intel CPUs keep only the package sensor. AMD0FCPU keeps only "Core #1",
                        // whose device then shows the all-core mean computed by the visitor.
                        if((node_name == "intelcpu" && !sensor.Name.Contains("CPU Package")) ||  
                           (node_name == "amdcpu" && hw_device.GetType() == typeof(OpenHardwareMonitor.Hardware.CPU.AMD0FCPU) && sensor.Name != "Core #1"))  
                            continue;

                        // Generic words and everything from '#' on are removed. A GPU sensor named
                        // "GPU Core" loses both words, which leaves only id once the spaces are
                        // collapsed and trimmed.
                        name = id + " " + sensor.Name;
                        if (isCPU) name = name.Replace("CPU", "");
                        else name = name.Replace("GPU", "");
                        name = name.Replace("Temperature", "");
                        name = name.Replace("Package", "");
                        name = name.Replace("Core", "");
                        name = name.Split('#')[0];
                    break;
                    case SensorType.Fan:
                        if(isCPU) continue;
                        // A fan device is named by the model id alone.
                        name = id.Replace("CPU", "");
                    break;
                    default:
                            continue;
                }

                while (name.IndexOf("  ") != -1) name = name.Replace("  ", " ");
                name = name.Trim();
                DeviceType dtype = DeviceType.Power;
                if (sensor.SensorType == SensorType.Fan) dtype = DeviceType.Fan;
                else if (sensor.SensorType == SensorType.Temperature) dtype = DeviceType.Temp;
                // The child index is built by multiplying the device type and XOR-ing in the
                // sensor Index and the identifier hash.
                int node_type = 286331153 * (int)dtype;
                int nidx = (node_type) ^ sensor.Index ^ node_id;
                Device nodeItem = node.CreateDevice(name, nidx, dtype);
                nodeItem.Value = sensor.Value ?? 0f;
                if (dtype == DeviceType.Temp)
                {
                    if (isCPU && loadDevice!=null)
                    {
                        // The CPU temperature device's Udid is stored as the Controller of the
                        // load device; when a CPU has several kept temperature sensors, the last
                        // one wins.
                        loadDevice.Parameter["Controller"] = nodeItem.Udid;
                    }
                }
                else if(dtype == DeviceType.Fan)
                {
                    // A fan starts in default mode, with zero targets, an unknown pin mode and an
                    // empty controller.
                    nodeItem.Parameter["TargetPwm"] = 0d;
                    nodeItem.Parameter["Mode"] = (int)FanMode.Default;
                    nodeItem.Parameter["TargetRpm"] = 0d;
                    nodeItem.Parameter["PinMode"] = "Unknown";
                    nodeItem.Parameter["Controller"] = Guid.Empty;
                    nodeItem.Parameter["MaxRpm"] = (double)sensor.Max.Value;
                    nodeItem.Parameter["Detected"] = nodeItem.Value != 0d;
                }
                
                // Registering the sensor lets the visitor update this device, and the callback
                // routes the device's changes to parentClass.
                updateVisitor.SensorMap[sensor] = nodeItem;
                nodeItem.AddCallback(parentClass, parentClass.updateOhmDevice);
            }

        }

        /// <summary>
        /// The thread is built for each instance but starts only in the constructor. Its argument
        /// must be an object[] holding the HardwareAdded action and the UpdateVisitor.
        /// </summary>
        private Thread OpenHardware_Thread = new Thread(
            (object e) =>
            {
                object[] es = (object[])e;
                computer = new Computer();
                Action<IHardware> add = es[0] as Action<IHardware>;
                UpdateVisitor visitor = es[1] as UpdateVisitor;
                // Only CPU and GPU discovery is enabled.
                computer.MainboardEnabled = false;
                computer.HDDEnabled = false;
                computer.RAMEnabled = false;
                computer.GPUEnabled = true;
                computer.CPUEnabled = true;
                // The handler is attached before Open so that hardware found while opening reaches
                // HardwareAdded.
                computer.HardwareAdded += new HardwareEventHandler(add);
                computer.Open();

                // Polls forever at a 750 ms interval; because IsBackground is set, the process can
                // exit without stopping this loop.
                while(true)
                {
                    computer.Accept(visitor);
                    Thread.Sleep(750);
                }
            })
        {
            Name = "Open Hardware Monitor Thread",
            IsBackground = true
        };

        /// <summary>
        /// Turns one reported hardware item into a named group node under bridge and populates its
        /// sensors. Only CPUs, NVIDIA GPUs and ATI GPUs get a node; any other type returns early.
        /// </summary>
        private void HardwareAdded(IHardware hardware)
        {
            DeviceGroup groupId;
            string groupName = hardware.Name;
            int group = 0; 
            if (hardware.HardwareType == HardwareType.CPU)
            {
                // Appends a hyphen after "E3", "E5" and "E7", and removes "Processor" from CPU
                // names.
                groupName = groupName.Replace("E3", "E3-");
                groupName = groupName.Replace("E5", "E5-");
                groupName = groupName.Replace("E7", "E7-");
                groupName = groupName.Replace("Processor", "");
                groupId = DeviceGroup.CPU;
            }
            else if (hardware.HardwareType == HardwareType.GpuNvidia)
            {
                groupName = groupName.Replace("GPU", "");
                groupId = DeviceGroup.GPU;
            }
            else if (hardware.HardwareType == HardwareType.GpuAti)
            {
                groupId = DeviceGroup.GPU;
                List<string> gpu_names = new List<string>();
                // Collects, in SDK order, the names of pSDK devices whose class has bit 32 set and
                // whose name mentions Radeon, AMD or ATI.
                for (int i = 0; i < CpuId.pSDK.GetNumberOfDevices(); i++)
                {
                    if (0 != (CpuId.pSDK.GetDeviceClass(i) & 32L))
                    {
                        string device_name = CpuId.pSDK.GetDeviceName(i);
                        if (device_name != null && (device_name.Contains("Radeon") || device_name.Contains("AMD") || device_name.Contains("ATI")))
                        {
                            gpu_names.Add(device_name);
                        }
                    }
                }
                // The third identifier segment is the GPU number and indexes gpu_names; when the
                // list is too short, the name is derived from clock speeds instead.
                string[] parts = hardware.Identifier.ToString().Split('/');
                int id = int.Parse(parts[2]);
                if (id < gpu_names.Count)
                {
                    groupName = gpu_names[id];
                }
                else
                {
                    int gpu_clock = 0;
                    int gpu_mem_clock = 0;
                    foreach (var sensor in hardware.Sensors)
                    {
                        if (sensor.SensorType == SensorType.Clock)
                        {
                            // The maximum clock becomes a comparable integer: a max of 122.6 gives
                            // (int)125.1 = 125, times 5 = 625.
                            if (sensor.Name.StartsWith("GPU Memory"))
                                gpu_mem_clock = 5 * (int)((sensor.Max ?? 0) + 2.5);
                            else if (sensor.Name.StartsWith("GPU Core"))
                                gpu_clock = 5 * (int)((sensor.Max ?? 0) + 2.5);
                        }
                    }

                    if (gpu_clock > 0 && gpu_mem_clock > 0)
                    {
                        // A generic "6000" name becomes a model number when both clocks are known
                        // and the core clock matches one listed below. Each test checks a distinct
                        // core clock, so at most one applies, and an unmatched clock keeps "6000".
                        if (groupName.Contains("6000"))
                        {
                            int newgpuid = 6000;
                            if (gpu_clock == 625)
                            {
                                if (gpu_mem_clock >= 800) newgpuid = 6450;
                                else newgpuid = 6430;
                            }
                            if (gpu_clock == 650)
                            {
                                if (gpu_mem_clock >= 800) newgpuid = 6350;
                                else newgpuid = 6570;
                            }
                            if (gpu_clock == 700) newgpuid = 6750;
                            if (gpu_clock == 750)
                            {
                                if (gpu_mem_clock >= 1200) newgpuid = 6930;
                                else newgpuid = 6450;
                            }
                            if (gpu_clock == 775) newgpuid = 6850;
                            if (gpu_clock == 800)
                            {
                                if (gpu_mem_clock >= 1250) newgpuid = 6950;
                                else newgpuid = 6670;
                            }
                            if (gpu_clock == 830) newgpuid = 6990;
                            if (gpu_clock == 840) newgpuid = 6790;
                            if (gpu_clock == 850) newgpuid = 6770;
                            if (gpu_clock == 880) newgpuid = 6970;
                            if (gpu_clock == 900) newgpuid = 6870;

                            if (newgpuid != 6000)
                            {
                                groupName = groupName.Replace("Series", "");
                                groupName = groupName.Replace("6000", newgpuid.ToString());
                            }
                        }
                        else if (groupName.Contains("7000"))
                        {
                            // Works like the 6000 table: core 1000 with memory 1500 gives 7970, so
                            // "HD 7000 Series" becomes "HD 7970 " with a trailing space.
                            int newgpuid = 7000;
                            if (gpu_clock == 400) newgpuid = 7350;
                            if (gpu_clock == 625)
                            {
                                if (gpu_mem_clock >= 800) newgpuid = 7470;
                                else newgpuid = 7450;
                            }
                            if (gpu_clock == 650)
                            {
                                if (gpu_mem_clock >= 900) newgpuid = 7570;
                                else if (gpu_mem_clock > 660 && gpu_mem_clock < 670) newgpuid = 7510;
                                else newgpuid = 7350;
                            }
                            if (gpu_clock == 750)
                            {
                                if (gpu_mem_clock < 800) newgpuid = 7450;
                                else newgpuid = 7470;
                            }
                            if (gpu_clock == 800)
                            {
                                // A core clock of 800 changes the name only for these three exact
                                // memory clocks; any other memory clock keeps 7000.
                                if (gpu_mem_clock == 1000) newgpuid = 7670;
                                if (gpu_mem_clock == 1125) newgpuid = 7730;
                                if (gpu_mem_clock == 1250) newgpuid = 7950;
                            }
                            if (gpu_clock == 850) newgpuid = 7950;
                            if (gpu_clock == 860) newgpuid = 7850;
                            if (gpu_clock == 900) newgpuid = 7750;
                            if (gpu_clock == 925)
                            {
                                if (gpu_mem_clock >= 1500) newgpuid = 7870;
                                else newgpuid = 7970;
                            }
                            if (gpu_clock == 950) newgpuid = 7990;
                            if (gpu_clock == 1000)
                            {
                                if (gpu_mem_clock >= 1500) newgpuid = 7970;
                                else if (gpu_mem_clock <= 1125) newgpuid = 7770;
                                else newgpuid = 7870;
                            }

                            if (newgpuid != 7000)
                            {
                                groupName = groupName.Replace("Series", "");
                                groupName = groupName.Replace("7000", newgpuid.ToString());
                            }
                        }
                        else if (groupName.Contains("8000"))
                        {
                            int newgpuid = 8000;

                            // Any core clock up to 650 picks 8350 or 8450 by memory clock; every
                            // other match needs an exact core clock.
                            if (gpu_clock <= 650)
                            {
                                if (gpu_mem_clock == 400 || gpu_mem_clock == 800)
                                    newgpuid = 8350;
                                else
                                    newgpuid = 8450;
                            }

                            if (gpu_clock == 730) newgpuid = 8750;
                            if (gpu_clock == 750) newgpuid = 8470;
                            if (gpu_clock == 850) newgpuid = 8950;
                            if (gpu_clock == 875) newgpuid = 8490;
                            if (gpu_clock == 925) newgpuid = 8950;
                            if (gpu_clock == 950) newgpuid = 8990;
                            if (gpu_clock == 1000)
                            {
                                if (gpu_mem_clock == 1150) newgpuid = 8670;
                                if (gpu_mem_clock == 1125) newgpuid = 8760;
                                if (gpu_mem_clock == 1500) newgpuid = 8770;
                                if (gpu_mem_clock == 1200) newgpuid = 8860;
                            }
                            if (gpu_clock == 1050) newgpuid = 8970;

                            if (newgpuid != 8000)
                            {
                                groupName = groupName.Replace("Series", "");
                                groupName = groupName.Replace("8000", newgpuid.ToString());
                            }
                        }
                    }

                }
            }
            else return;

            // The group number comes from the identifier. Nonzero numbers get a 1-based suffix, so
            // "/nvidiagpu/1" adds " 2" and the first device gets none. An unparseable segment
            // leaves group at 0.
            int.TryParse(hardware.Identifier.ToString().Split('/')[2], out group);
            if (group > 0) groupName += " " + (group + 1);
            
            Device node = bridge.CreateNode(groupName, group, groupId);

            node.AddCallback(parentClass);
            // Updating before populating gives the new devices current initial values.
            hardware.Update();
            PopulateSensors(groupName, hardware, node);
        }

        /// <summary>
        /// parentClass and bridge are assigned before the thread starts because HardwareAdded and
        /// PopulateSensors use them on that thread.
        /// </summary>
        public OpenHardware(CpuId p, Device bridge)
        {
            parentClass = p;
            this.bridge = bridge;

            Action<IHardware> a = new Action<IHardware>(HardwareAdded);
            object[] os = new object[] { a, updateVisitor };
            OpenHardware_Thread.Start(os);
        }
    }
}
