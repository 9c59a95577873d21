using System;
using System.Text;

namespace BelmeVo.PlugIns
{
    /// <summary>
    /// One node on a bridge's channel. Update is the node device's poll callback; UpdateNode
    /// flashes a firmware image through the node's boot loader.
    /// </summary>
    public abstract class NodeBase
    {
        protected readonly BackendPlugIn root;
        protected readonly Device bridge;
        protected readonly Device node;
        protected readonly SimpleIO io;
        protected readonly int channel;

        protected NodeBase(BackendPlugIn root, Device bridge, Device node, SimpleIO io, int channel)
        {
            this.root = root;
            this.bridge = bridge;
            this.node = node;
            this.io = io;
            this.channel = channel;
        }

        public abstract bool Update(Device node, bool frontEndUpdate);

        /// <summary>
        /// Selects this channel's boot loader with Send, then sends each S-record line with a
        /// checksum. A line that gets no valid answer is sent again; after ERR_THRESHOLD failures
        /// in all the update stops. Returns "" on success, else what went wrong.
        /// </summary>
        public virtual string UpdateNode(Action<int, string> notifyPercentDone, SRecord image)
        {
            if (io.Send(new byte[] { (byte)channel }) == null)
            {
                return "No answer from the boot loader on channel " + channel;
            }

            int lines = image.Lines();
            int errors = 0;
            for (int i = 0; i < lines; i++)
            {
                byte[] line = Encoding.ASCII.GetBytes(image.Line(i));
                while (io.SendWithCRC(line) == null)
                {
                    if (++errors >= SRecord.ERR_THRESHOLD)
                    {
                        return "Update of " + image.Name + " failed at line " + i;
                    }
                }
                notifyPercentDone((i + 1) * 100 / lines, image.Name);
            }
            return "";
        }
    }
}
