/*
 * Defines a firmware record and an abstract plug-in base that publishes two events: backend events
 * carrying a device, reason, message and timestamp, and update events built from a callback and a
 * firmware record. Subscribing and unsubscribing to either event is lock-free, publishing each new
 * delegate list with a compare-and-swap retry loop. The raise methods copy the backing field
 * before invoking it, and a static dictionary keyed by type is shared by every subclass.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BelmeVo
{
    /// <summary>
    /// Plain data holder whose constructor assigns each argument to the matching field, keeping the
    /// image array reference itself rather than a copy.
    /// </summary>
    public class FirmwareVersion
    {
        public short vid;
        public byte nodeId;
        public int version;
        public byte[] image;
        public string Name;
        public FirmwareVersion(string _Name, short _vid, byte _nodeId, int _version, byte[] _image) {
            Name = _Name;
            vid = _vid;
            nodeId = _nodeId;
            image = _image;
            version = _version;
        }

    }

    [Serializable]
    public abstract class BackendPlugIn
    {
        public class EventArgs : System.EventArgs
        {
            public enum UpdateReason
            {
                New,
                Removed,
                Missing,
                Updated,
            }
            public Device Device;
            public String Message;
            public DateTime Time;
            public Func<Device, bool, bool> Update;
            public UpdateReason Reason;
            public BackendPlugIn PlugIn;

            /// <summary>
            /// Message defaults to an empty string and update to null; Time is stamped with local
            /// time when this object is built, not when it is later raised.
            /// </summary>
            public EventArgs( BackendPlugIn plugin, Device device, UpdateReason reason, String message = "", Func<Device, bool, bool> update = null)
            {
                this.PlugIn = plugin;
                this.Device = device;
                this.Reason = reason;
                this.Message = message;
                this.Time = DateTime.Now;
                this.Update = update;
            }
        }

        public delegate void EventHandler(EventArgs e);
        private event EventHandler BackendEventField;
        public event EventHandler BackendEvent 
        {
            add
            {
                // Reads the current list, builds a combined delegate and swaps it in only if the
                // field still holds what was read; if another thread subscribed meanwhile,
                // CompareExchange returns that newer list and the loop retries on it, so no
                // subscription is lost.
                EventHandler comparedHandler, newHandler = this.BackendEventField;
                do
                {
                    comparedHandler = newHandler;
                    EventHandler updatedHandler = comparedHandler + value;
                    newHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.BackendEventField, updatedHandler, comparedHandler);
                }
                while (newHandler != comparedHandler);
            }
            remove
            {
                // Same retry loop as add; subtracting a handler that is not subscribed leaves the
                // list unchanged, and removing the last one leaves the field null.
                EventHandler comparedHandler, newHandler = this.BackendEventField;
                do
                {
                    comparedHandler = newHandler;
                    EventHandler updatedHandler = comparedHandler - value;
                    newHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.BackendEventField, updatedHandler, comparedHandler);
                }
                while (newHandler != comparedHandler);
            }
        }

        public void RaiseBackendEvent(EventArgs e)
        {
            // Copying the field first means a concurrent remove that empties it between the null
            // check and the call cannot cause a null invocation.
            var handler = this.BackendEventField;
            if (handler != null)
            {
                handler(e);
            }
        }

        private event Updates.EventHandler UpdateEventField;
        public event Updates.EventHandler UpdateEvent
        {
            add
            {
                Updates.EventHandler comparedHandler, newHandler = this.UpdateEventField;
                do
                {
                    comparedHandler = newHandler;
                    Updates.EventHandler updatedHandler = comparedHandler + value;
                    newHandler = System.Threading.Interlocked.CompareExchange<Updates.EventHandler>(ref this.UpdateEventField, updatedHandler, comparedHandler);
                }
                while (newHandler != comparedHandler);
            }
            remove
            {
                Updates.EventHandler comparedHandler, newHandler = this.UpdateEventField;
                do
                {
                    comparedHandler = newHandler;
                    Updates.EventHandler updatedHandler = comparedHandler - value;
                    newHandler = System.Threading.Interlocked.CompareExchange<Updates.EventHandler>(ref this.UpdateEventField, updatedHandler, comparedHandler);
                }
                while (newHandler != comparedHandler);
            }
        }

        public virtual void RaiseUpdateEvent ( Func<Action<int, String>, FirmwareVersion, object, string> f, string name, FirmwareVersion file, object node)
        {
            // Same snapshot pattern as RaiseBackendEvent, so the Updates.EventArgs is only built
            // when at least one subscriber exists.
            var handler = this.UpdateEventField;
            if (handler != null)
            {
                handler(new Updates.EventArgs(f, name, file, node));
            }
        }

        /// <summary>
        /// Static, so a single dictionary is shared by all subclasses, holding at most one instance
        /// per Type key.
        /// </summary>
        protected internal static Dictionary<Type, BackendPlugIn> KnownInstances = new Dictionary<Type, BackendPlugIn>();
        /// <summary>
        /// Public field, null until some caller assigns it.
        /// </summary>
        public Action RebootRequired;
        public abstract void HandleFrontendEvents(EventArgs e);
        public abstract bool CheckForNewHardware();
    }
}
