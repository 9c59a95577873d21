using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelmeVo
{
    /// <summary>
    /// Drives the backend plug-ins: keeps each device they raise as New with its update callback,
    /// polls them on a background thread, passes frontend changes back and saves them. Devices
    /// and firmware offers are handed on through DeviceEvent and UpdateEvent.
    /// </summary>
    public class BackendHost
    {
        private readonly List<BackendPlugIn> plugIns;
        private readonly List<BackendPlugIn.EventArgs> devices = new List<BackendPlugIn.EventArgs>();
        private readonly object pollLock = new object();
        private Thread thread;

        /// <summary>
        /// New for each device found, Updated for each poll or change that altered it.
        /// </summary>
        public event BackendPlugIn.EventHandler DeviceEvent;
        public event Updates.EventHandler UpdateEvent;

        public BackendHost(IEnumerable<BackendPlugIn> plugIns)
        {
            this.plugIns = plugIns.ToList();
            foreach (BackendPlugIn plugIn in this.plugIns)
            {
                BackendPlugIn.KnownInstances[plugIn.GetType()] = plugIn;
                plugIn.BackendEvent += OnBackendEvent;
                plugIn.UpdateEvent += e => UpdateEvent?.Invoke(e);
            }
        }

        public List<Device> Devices
        {
            get
            {
                lock (devices)
                {
                    return devices.Select(e => e.Device).ToList();
                }
            }
        }

        private void OnBackendEvent(BackendPlugIn.EventArgs e)
        {
            if (e.Reason == BackendPlugIn.EventArgs.UpdateReason.New)
            {
                lock (devices)
                {
                    devices.Add(e);
                }
            }
            DeviceEvent?.Invoke(e);
        }

        /// <summary>
        /// Polls every period milliseconds on a background thread.
        /// </summary>
        public void Start(int period = 1000)
        {
            thread = new Thread(() =>
            {
                while (true)
                {
                    Poll();
                    Thread.Sleep(period);
                }
            }) { Name = "Backend Host", IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// One pass: each plug-in looks for new hardware, then every device's callback runs, nodes
        /// before their devices. A callback that throws is traced and the others go on.
        /// </summary>
        public void Poll()
        {
            lock (pollLock)
            {
                foreach (BackendPlugIn plugIn in plugIns)
                {
                    try
                    {
                        plugIn.CheckForNewHardware();
                    }
                    catch (Exception ex)
                    {
                        ConsoleTrace.TraceError(plugIn.GetType().Name + ": " + ex.Message);
                    }
                }

                List<BackendPlugIn.EventArgs> polled;
                lock (devices)
                {
                    devices.RemoveAll(e => e.Device.Removed);
                    polled = devices.Where(e => e.Update != null).OrderBy(e => e.Device.Class == DeviceClass.Device).ToList();
                }
                foreach (BackendPlugIn.EventArgs e in polled)
                {
                    try
                    {
                        if (e.Update(e.Device, false))
                        {
                            DeviceEvent?.Invoke(new BackendPlugIn.EventArgs(e.PlugIn, e.Device, BackendPlugIn.EventArgs.UpdateReason.Updated, "", e.Update));
                        }
                    }
                    catch (Exception ex)
                    {
                        ConsoleTrace.TraceError(e.Device.Name + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Passes a device changed in a frontend to its plug-in, then saves it so that the next
        /// start restores the setting. A change the plug-in throws on is traced and not saved.
        /// </summary>
        public void Change(Device device)
        {
            BackendPlugIn.EventArgs kept;
            lock (devices)
            {
                kept = devices.FirstOrDefault(e => e.Device.Udid == device.Udid);
            }
            if (kept == null)
            {
                return;
            }
            try
            {
                lock (pollLock)
                {
                    kept.PlugIn.HandleFrontendEvents(new BackendPlugIn.EventArgs(kept.PlugIn, device, BackendPlugIn.EventArgs.UpdateReason.Updated, "", kept.Update));
                }
                device.Save();
            }
            catch (Exception ex)
            {
                ConsoleTrace.TraceError(device.Name + ": " + ex.Message);
            }
        }
    }
}
