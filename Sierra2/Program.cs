/*
 * Starts the application. It waits for an explorer process and loads every embedded .dll resource
 * into a dictionary, gunzipping those named .gz.dll. It then starts a background process watcher
 * and hooks AssemblyResolve so later loads are served from that dictionary. It logs unhandled
 * exceptions to the event log and runs a single-instance host whose startup runs the WPF App and
 * forwards later launches' command lines to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;

namespace Sierra2
{
    public class Program
    {
        /// <summary>
        /// Keys drop the "Sierra2.Dlls." prefix and turn ".gz.dll" into ".dll", so
        /// "Sierra2.Dlls.Foo.gz.dll" becomes "Foo.dll", the same form the resolve handler builds;
        /// two resources mapping to one key make Add throw.
        /// </summary>
        public static Dictionary<string, Assembly> Assemblies = new Dictionary<string, Assembly>();

        private static Assembly executingAssembly = Assembly.GetExecutingAssembly();

        private static void AddAssembly(string name)
        {
            byte[] bytes = null;
            byte[] unzippedBytes = new byte[4];
            System.IO.Stream stream = null;
            // wrbuffer accumulates the total decompressed length, and count holds the size of the
            // last read.
            int wrbuffer = 0, count = 0;

            stream = executingAssembly.GetManifestResourceStream(name);
            // The prefix is stripped only after the stream is opened, because the lookup needs the
            // full resource name.
            name = name.Replace("Sierra2.Dlls.", "");
            if (name.EndsWith(".gz.dll"))
            {
                // leaveOpen is true so the resource stream survives this counting pass and can be
                // rewound for the second one.
                using (GZipStream decompression = new GZipStream(stream, CompressionMode.Decompress, true))
                {
                    // The first pass reads four bytes at a time only to count the decompressed
                    // length, and stops at the first read that returns nothing.
                    do
                    {
                        count = decompression.Read(unzippedBytes, 0, 4);
                        wrbuffer += count;
                    }
                    while (count > 0);
                }
                // Rewinding restarts decompression from the first compressed byte; the buffer
                // below is sized from the first pass.
                stream.Position = 0;
                bytes = new byte[wrbuffer];
                // Without leaveOpen, disposing this GZipStream also closes the resource stream.
                using (GZipStream decompression = new GZipStream(stream, CompressionMode.Decompress))
                {
                    // A read may return fewer bytes than asked for, so it is repeated until the
                    // buffer is full.
                    for (count = 0; count < wrbuffer; )
                        count += decompression.Read(bytes, count, wrbuffer - count);
                }
                name = name.Replace(".gz.dll", ".dll");
            }
            else
            {
                // Uncompressed resources are copied whole, sized from the stream length.
                bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
            }
            stream.Dispose();
            Assemblies.Add(name, Assembly.Load(bytes));
        }

        private static void GetAssemblies()
        {
            // Names ending in ".gz.dll" also pass this filter and are decompressed in AddAssembly.
            List<String> assemblyNames = executingAssembly.GetManifestResourceNames().Where(n => n.EndsWith(".dll")).ToList();
            foreach (String name in assemblyNames)
                AddAssembly(name);
        }

        /// <summary>
        /// Polls the process list every 3.5 seconds until a process named atkexComSvc appears, then
        /// shows one warning and stops; as a background thread it does not keep the application
        /// alive.
        /// </summary>
        private static void CheckAsus()
        {
            Thread stopAsus = new Thread(new ThreadStart(() => {
                bool checkAsus = false;
                while (!checkAsus)
                {
                    var procs = Process.GetProcesses();
                    foreach (var proc in procs)
                    {
                        if (proc.ProcessName == "atkexComSvc")
                        {
                            checkAsus = true;
                            break;
                        }
                    }
                    if (checkAsus)
                    {
                        MessageBox.Show("ASUS COM Service has been detected.\r\nHardware monitoring will be disabled.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    }
                    Thread.Sleep(3500);
                }
            })) { Name = "Check ASUS", IsBackground = true };
            stopAsus.Start();
        }

        /// <summary>
        /// Returns at once if explorer is already running; otherwise it polls without pausing until
        /// it appears, then waits five seconds more.
        /// </summary>
        private static void WaitForExplorer()
        {
            var processes = Process.GetProcesses().Where(p => p.ProcessName == "explorer").ToArray();
            if (processes != null && processes.Length > 0) return;
            do
            {
                processes = Process.GetProcesses().Where(p => p.ProcessName == "explorer").ToArray();
            } while (processes == null || processes.Length <= 0);
            Thread.Sleep(5000);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            WaitForExplorer();
            GetAssemblies();
            CheckAsus();

            // The requested simple name is turned into "Name.dll" to match the dictionary keys;
            // returning null lets resolution fail as usual.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string resource = new AssemblyName(e.Name).Name + ".dll";
                if (Assemblies.ContainsKey(resource))
                    return Assemblies[resource];
                else
                    return null;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Exception exception = (Exception)e.ExceptionObject;
                EventLog eventLog = new EventLog { Source = "BelmeVo" };
                eventLog.WriteEntry(exception.ToString(), EventLogEntryType.Error);
            };

            WindowsFormsApp app = new WindowsFormsApp();
            app.Run(args);
        }
    }

    /// <summary>
    /// With IsSingleInstance set, a second launch does not start another app but raises
    /// OnStartupNextInstance in the first one.
    /// </summary>
    internal class WindowsFormsApp : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        private App _wpfApp;

        public WindowsFormsApp()
            : base()
        {
            this.IsSingleInstance = true;
        }

        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e)
        {
            _wpfApp = new App();
            _wpfApp.Run();
            // Returning false stops the base class from going on to its own run step, since the
            // WPF App has already run its loop.
            return false;
        }

        protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs e)
        {
            // Later launches with no arguments are ignored.
            if (e.CommandLine.Count > 0)
            {
                _wpfApp.ProcessArguments(e.CommandLine.ToArray());
            }
        }
    }
}
