/*
 * Managed form of one command's result, holding its status and a copy of its data bytes, built
 * from the native structure that ParsePacket fills, together with list types for returns and
 * commands.
 */
using System.Collections.Generic;

namespace BelmeVo.PlugIns
{
    public struct Return
    {
        public int Status;
        public byte[] Data;

        public bool IsEmpty
        {
            get { return Status == 0 && Data == null; }
        }

        public static Return Empty
        {
            get { return new Return(0); }
        }

        private Return(int empty)
        {
            Status = empty;
            Data = null;
        }

        /// <summary>
        /// Allocates exactly Length bytes and copies them from the inline buffer, so Data is never
        /// null here and IsEmpty is false.
        /// </summary>
        internal unsafe Return(Pinvoke.Return rawReturn)
        {
            Status = rawReturn.Status;
            Data = new byte[rawReturn.Length];
            fixed (byte* data = Data)
            {
                void* source = &rawReturn.Data[0];
                Pinvoke.memcpy(data, source, (uint) rawReturn.Length);
            }
        }
    }

    public class Returns : List<Return>
    {
        public Returns() : base() {}
    }

    public class Commands : List<Command>
    {
        public Commands() : base() {}
    }
}
