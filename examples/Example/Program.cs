/*
 * Parses the arguments and wires the host's device events to Print and its update offers to Flash,
 * then polls once. It applies each device/Parameter=value pair through host.Change and polls the
 * remaining times one second apart. Finally it dumps the register bytes that each bridge channel
 * recorded.
 */
using System;
using System.Linq;
using System.Threading;
using BelmeVo;
using BelmeVo.PlugIns;
using Stubs;

namespace Example
{
    /// <summary>
    /// Does Sierra2's part on a machine without WPF: creates the backend plug-ins, hands Clink a
    /// stand-in bridge, starts the host and prints the devices. Firmware offers are flashed as they
    /// come; --debug opens the trace window first.
    /// Usage: Example.exe [--debug] registers.txt polls ["device name" Parameter=value]...
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Only these parameters are printed, in this order, and only those the device has. For
        /// example, Mode=Auto and TargetRpm=900 print as "Mode=Auto TargetRpm=900".
        /// </summary>
        private static readonly string[] mainParameters = { "Mode", "TargetPwm", "TargetRpm", "Current", "Power", "Efficiency" };

        private static void Print(BackendPlugIn.EventArgs e)
        {
            Device d = e.Device;
            string type = d.Class == DeviceClass.Device ? d.Type.ToString() : d.Class.ToString();
            string parameters = string.Join(" ", mainParameters.Where(d.Parameter.ContainsKey).Select(p => p + "=" + (string)d.Parameter[p]));
            // The columns are padded to fixed widths. " HasData" is added only on New events.
            Console.WriteLine("{0,-7} {1,-32} {2,-7} {3,-10} {4}{5}", e.Reason, d.Name, type, (string)d.Value, parameters,
                e.Reason == BackendPlugIn.EventArgs.UpdateReason.New && d.HasData ? " HasData" : "");
        }

        private static void Flash(Updates.EventArgs e)
        {
            Console.WriteLine("Update  {0}: {1}", e.DeviceName, e.FirmwareUpdate.Name);
            // The handler runs synchronously. Progress prints only the percent, and the string it
            // returns is printed as the result.
            string result = e.UpdateHandler((percent, message) => Console.WriteLine("Update  {0}%", percent), e.FirmwareUpdate, e.Node);
            Console.WriteLine("Update  {0}: result \"{1}\"", e.DeviceName, result);
        }

        public static void Main(string[] args)
        {
            // The flag is recognised only as the first argument and is then removed, so the
            // positions used below still hold.
            if (args.Length > 0 && args[0] == "--debug")
            {
                ConsoleTrace.ShowDebugWindow();
                args = args.Skip(1).ToArray();
            }
            StandInBridge bridge = new StandInBridge(args[0]);
            int polls = int.Parse(args[1]);

            Clink clink = new Clink();
            BackendHost host = new BackendHost(new BackendPlugIn[] { clink, new Robbins(), new CpuId() });
            // The lock makes events raised at the same time print whole lines instead of mixed
            // ones.
            host.DeviceEvent += e => { lock (host) Print(e); };
            host.UpdateEvent += Flash;
            clink.AddBridge(new Hid(bridge, bridge.Pid, bridge.Size), args[0]);
            // The changes below look devices up in host.Devices, so this first poll comes before
            // them.
            host.Poll();

            // Pairs start at index 2. For "regs.txt 3 Fan1 Mode=Manual" there is one pair, and an
            // unpaired last argument is skipped.
            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                Device device = host.Devices.FirstOrDefault(d => d.Name == args[i]);
                // The split stops at the first '=', so a value may itself contain '='. "Mode"
                // alone gives one part and is reported.
                string[] change = args[i + 1].Split(new[] { '=' }, 2);
                if (device == null || change.Length != 2)
                {
                    Console.WriteLine("No device " + args[i] + " or no Parameter=value in " + args[i + 1]);
                    continue;
                }
                device.Parameter[change[0]] = change[1];
                host.Change(device);
                Console.WriteLine("Changed {0}: {1}", args[i], args[i + 1]);
            }

            // Starts at 1 because one poll has already run. With polls=3 there are two more; with
            // 1 or less there are none.
            for (int i = 1; i < polls; i++)
            {
                Thread.Sleep(1000);
                host.Poll();
            }
            // Device.Save writes on a task of its own.
            Thread.Sleep(500);

            foreach (var channel in bridge.Channels)
            {
                // The key prints as two hex digits and the bytes as hex without dashes. For
                // example, key 0x1A with bytes 01 FF prints "1A=01FF".
                Console.WriteLine("Channel " + channel.Key + ": " + string.Join(" ", channel.Value.Select(r => r.Key.ToString("X2") + "=" + BitConverter.ToString(r.Value).Replace("-", ""))));
            }
        }
    }
}
