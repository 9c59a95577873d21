/*
 * Base for front-end plug-ins passed across application domains by reference. Subscribers register
 * on FrontendEvent, and RaiseFrontendEvent calls them with an EventArgs stamped with local time.
 * When a derived class is constructed, it looks in the calling assembly for a type deriving
 * directly from WPF Window. If one is found, it runs that window in a new Application on its own
 * STA thread and unloads the current AppDomain when Run ends. Dispose shuts that application down
 * from its own thread.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace BelmeVo
{
    [Serializable]
    public abstract class FrontendPlugIn : MarshalByRefObject
    {
        private EventHandler frontendEventHandlers;

        /// <summary>
        /// Add and remove swap the delegate with compare-and-exchange, retrying when another thread
        /// changed it between the read and the swap, so concurrent subscriptions are not lost
        /// without a lock.
        /// </summary>
        public event EventHandler FrontendEvent {
            add {
                EventHandler newHandler = frontendEventHandlers;
                EventHandler comparedHandler;
                do
                {
                    comparedHandler = newHandler;
                    EventHandler updatedHandler = comparedHandler + value;
                    newHandler = Interlocked.CompareExchange<EventHandler>(ref frontendEventHandlers, updatedHandler, comparedHandler);
                } while (newHandler != comparedHandler);
            }
            remove {
                EventHandler newHandler = frontendEventHandlers;
                EventHandler comparedHandler;
                do
                {
                    comparedHandler = newHandler;
                    EventHandler updatedHandler = comparedHandler - value;
                    newHandler = Interlocked.CompareExchange<EventHandler>(ref frontendEventHandlers, updatedHandler, comparedHandler);
                } while (newHandler != comparedHandler);
            }
        }

        [Serializable]
        public class EventArgs : System.EventArgs
        {
            public object Device;
            public DateTime Time;

            public EventArgs(object device)
            {
                Device = device;
                Time = DateTime.Now;
            }
        }

        public delegate void EventHandler(EventArgs e);

        [NonSerialized]
        private Thread thread;

        [NonSerialized]
        private System.Windows.Application app;

        public void ClearEvents()
        {
            if (frontendEventHandlers == null)
            {
                return;
            }

            foreach (Delegate d in frontendEventHandlers.GetInvocationList())
            {
                // Each handler is removed through the event accessor; removing the last one leaves
                // the field null.
                FrontendEvent -= (EventHandler)d;
            }
        }
        /// <summary>
        /// Obtains a lifetime service object to control the lifetime
        /// policy for this instance.
        /// </summary>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // Returning null gives an unlimited lease, so the remoted object is not discarded
            // while another domain uses it.
            return null;
        }

        public void RaiseFrontendEvent(FrontendPlugIn.EventArgs e)
        {
            if (frontendEventHandlers != null)
            {
                frontendEventHandlers(e);
            }
        }


        public virtual void NotifyNewDevice(Device device)
        {
        }

        public FrontendPlugIn()
        {
            try
            {
                Assembly caller = Assembly.GetCallingAssembly();
                // GetCallingAssembly gives the assembly of the code that called this constructor.
                // Only a type whose base type is exactly Window qualifies, and the first found
                // wins.
                Type called_type = caller.GetTypes().FirstOrDefault(p => p.BaseType == typeof(Window));

                if (called_type == null) { return; }

                // The window and Application are created on this thread because WPF objects belong
                // to the thread that makes them, and that thread must be STA.
                thread = new Thread(() => {
                    Window w = (Window)caller.CreateInstance(called_type.FullName);
                    app = new System.Windows.Application();
                    try
                    {
                        app.Run(w);
                    }
                    catch (Exception) { }
                    finally
                    {
                        // When the window closes, Run returns and the domain the plug-in runs in
                        // is unloaded; exceptions from Run are swallowed first.
                        AppDomain.Unload(AppDomain.CurrentDomain);
                    }
                });
                thread.Name = "UI Thread";
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception e) { ConsoleTrace.TraceError("Frontend plug-in: " + e.Message); }
        }
        
        public virtual void Dispose()
        {
            if (app != null)
            {
                // app is assigned on the UI thread, so it stays null if no window type was found
                // or that thread hasn't got that far. Shutdown goes through the thread's
                // dispatcher because Application must be used on its own thread.
                System.Windows.Threading.Dispatcher.FromThread(thread).Invoke(() => {
                    app.Shutdown(0);
                });
            }
        }
    }
}
