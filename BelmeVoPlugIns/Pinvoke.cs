/*
 * Declares the native calls this plug-in uses and the sequential structures passed to them: memcpy
 * from the C runtime for raw byte copies, and MakePacket and ParsePacket from the native USB
 * library, which build an outgoing report from an array of command structures and split an
 * incoming report into return structures. Field order and the inline fixed buffers must match the
 * native layout.
 */
using System;
using System.Runtime.InteropServices;

namespace BelmeVo.PlugIns 
{
    class Pinvoke
    {
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void* memcpy(void* dest, void* src, UInt32 count);

        [DllImport("UsbClink.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MakePacket(bool newProtocol, [Out] byte[] packet, int count, [In] Command[] commands);

        [DllImport("UsbClink.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ParsePacket(int count, ref Return returns, [In] byte[] returnData);

        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct Command
        {
            public int Channel;
            /// <summary>
            /// Inline 64-byte payload; the byte, word and block write constructors of Command fill
            /// it from offset 0.
            /// </summary>
            public fixed byte Data[64];
            public int Length;
            public int Register;
            public CommandSize Size;
            public CommandType Type;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct Return
        {
            public int Status;
            public int Length;
            public fixed byte Data[32];
        }
    }
}
