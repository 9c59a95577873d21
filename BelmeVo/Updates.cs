/*
 * Defines the arguments and handler type for firmware update events, each carrying a device name,
 * a FirmwareVersion, a node object and UpdateHandler.
 */
using System;

namespace BelmeVo
{
    public class Updates
{
        public class EventArgs : System.EventArgs
        {
            public string DeviceName;
            public FirmwareVersion FirmwareUpdate;
            public Object Node;
            /// <summary>
            /// Takes an int-and-string callback, the FirmwareVersion and the node, and returns a
            /// string.
            /// </summary>
            public Func<Action<int, string>, FirmwareVersion, Object, string> UpdateHandler;

            public EventArgs(Func<Action<int, string>, FirmwareVersion, Object, string> updateHandler, string deviceName, FirmwareVersion firmwareUpdate, Object node)
            {
                DeviceName = deviceName;
                UpdateHandler = updateHandler;
                FirmwareUpdate = firmwareUpdate;
                Node = node;
            }
        }

        public delegate void EventHandler(EventArgs e);
}
}
