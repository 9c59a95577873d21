/*
 * Sends HID reports to the device and turns command lists into checked replies. ReadWrite and
 * Write each run one exchange: MakePacket converts the commands into a report of ReportLength
 * bytes through the native library, RawReadWrite sends it and collects the reply, and ParsePacket
 * splits the reply into one Return per command. A reply counts as good only when there is a Return
 * for every command, each with status 0 and some data. Send and SendWithCRC build raw reports
 * directly and skip parsing, and DisposableMutex holds a named mutex from GetLock until the
 * returned object is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace BelmeVo.PlugIns
{
    public class DisposableMutex
    {
        private readonly Mutex mutex;

        public      DisposableMutex(string mutexName)
        {
            mutex = new Mutex(false, mutexName);
        }

        /// <summary>
        /// Blocks until the mutex is owned. The returned object must be disposed on the same
        /// thread, since a Mutex can only be released by the thread that owns it.
        /// </summary>
        public IDisposable GetLock()
        {
            return new ActualDisposableMutex(mutex);
        }

        class ActualDisposableMutex : IDisposable
        {
            private Mutex mutex;

            internal ActualDisposableMutex(Mutex mutex)
            {
                this.mutex = mutex;
                mutex.WaitOne();
            }
            public void Dispose()
            {
                if (mutex != null)
                {
                    mutex.ReleaseMutex();
                }
                // Clearing the field makes a second Dispose do nothing instead of releasing the
                // mutex twice.
                mutex = null;
            }
        }
    }

    public class SimpleIO
    {
        /// <summary>
        /// Set in the constructor from the product id, and selects the packet layout in MakePacket
        /// and Send.
        /// </summary>
        public bool NewProtocol;
        /// <summary>
        /// Size of every report built by ReadWrite and Write, taken from the HID device.
        /// </summary>
        public int ReportLength;
        public readonly Hid Hid;

        public Queue<Tuple<string, string, uint>> PacketLog = new Queue<Tuple<string, string, uint>>();

        //usb global mutex; we need this because CL4 has 2 different processes that can access
        //the HID device, and we need to avoid talking to it concurrently. 
        internal readonly static DisposableMutex usbGlobalMutex = new DisposableMutex(@"Global\Access_BelmeVo");

        static Dictionary<string, double> errorRate = new Dictionary<string, double>();

        public SimpleIO(Hid hid)
        {
            Hid            = hid;
            NewProtocol    = hid.Pid == 0x0C04;
            ReportLength   = hid.Size;
        }

        public bool IsConnected
        {
            get { return Hid.IsConnected; }
        }

        //------------------------------------------------
        // Convert entire read buffer to high level packet
        //------------------------------------------------
        private Returns ParsePacket(Command[] commands, byte[] returnData)
        {
            int count = commands.Length;
            var unmanagedReturns = new Pinvoke.Return[count];
            for (int i = 0; i < count; i++)
            {
                // Each slot starts with Length 0 and a nonzero Status (16, 17, ...), so a slot the
                // native parser leaves untouched fails the status check in ReadWrite and Write.
                unmanagedReturns[i].Length = 0;
                unmanagedReturns[i].Status = i + 16;
            }

            // Converts raw return buffer to return structures
            Pinvoke.ParsePacket(count, ref unmanagedReturns[0], returnData);

            var returns = new Returns();
            for (int i = 0; i < count; i++)
                returns.Add(new Return(unmanagedReturns[i]));

            return returns;
        }

        //------------------------------------------------
        // Convert high level commands to low level packet
        //------------------------------------------------
        private void MakePacket(byte[] packet, params Command[] commands)
        {
            // Locking on this instance stops two callers on the same object from building packets
            // at the same time.
            lock (this)
            {
                var unmanagedCommands = new Pinvoke.Command[commands.Length];
                for (int i = 0; i < commands.Length; i++)
                    unmanagedCommands[i] = commands[i].Struct;

                // Converts commands to raw buffer packet
                Pinvoke.MakePacket(NewProtocol, packet,
                                     commands.Length, unmanagedCommands);
            }
        }

        //-------------------------------------------------
        // Return a hex string corresponding to the data.
        //-------------------------------------------------
        string packetToString(byte[] data)
        {
            if (data == null)
                return "null";

            // Each byte becomes two hex digits joined by dashes; for example {0x0A, 0xFF} gives
            // "0A-FF", and null gives "null".
            var s = new string[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                s[i] = data[i].ToString("X2");
            }


            return String.Join("-", s);
        }

        //---------------------------------------------
        // Send a report to a USB hid device
        // Get a report back
        //---------------------------------------------
        [HandleProcessCorruptedStateExceptions]
        private byte[] RawReadWrite(byte[] outReport, ref uint Error)
        {
            byte[] inReport = null;

            try
            {
                // A report starting with three zero bytes is never sent; the exception is caught
                // below and null is returned.
                if (outReport[0] == 0 && outReport[1] == 0 && outReport[2] == 0)
                    throw new Exception("Leading zeroes in packet!");

                inReport = Hid.SendReceive(outReport, ref Error);

                // A nonzero Error is raised after inReport is assigned, so the catch still returns
                // whatever SendReceive gave, and callers of the ref overload see the error code.
                if (Error != 0)
                {
                    if (Error == Hid.ERROR_TIMEOUT)
                        throw new Exception("USB Timeout");
                    else
                        throw new Exception("Win32 Error " + Error);
                }
            }
            catch (Exception)
            {
            }
            return inReport;
        }


        private byte[] RawReadWrite(byte[] outReport)
        {
            uint error = 0;
            return RawReadWrite(outReport, ref error);
        }

        public byte[] ReadWrite(byte[] outReport)
        {
            return RawReadWrite(outReport);
        }

        public bool ReadWrite(out Returns returns, Commands commands)
        {
            return ReadWrite(out returns, commands.ToArray());
        }

        public bool ReadWrite(out Returns returns, params Command[] commands)
        {
            Returns info = null;
            byte[] outReport = new byte[ReportLength];
            byte[] inReport = null;
            bool fail = false;

            MakePacket(outReport, commands);
            inReport = RawReadWrite(outReport);
            if (inReport == null)
                fail = true;

            //--------------------------------------------------------
            // Make sure the return parses correctly
            //--------------------------------------------------------
            if (!fail)
                info = ParsePacket(commands, inReport);

            // A missing reply, a parse result of the wrong length, or any slot with nonzero status
            // or no data makes the whole exchange fail, and returns is then null.
            if ((info == null) || (info.Count != commands.Length))
                fail = true;

            //--------------------------------------------------------
            // Make sure the data in each slot is populated and valid
            //--------------------------------------------------------
            if (!fail)
                for (int i = 0; i < info.Count; i++)
                {
                    if ((info[i].Status != 0) || (info[i].Data.Length == 0))
                    {
                        fail = true;
                        break;
                    }
                }

            // Convert back and return
            returns = fail ? null : info;

            return !fail;
        }

        //-----------------------------------------------
        // Write a set of commands.  Don't care about the
        // return value.  Only that it succeeded
        //-----------------------------------------------
        public bool Write(Commands commands)
        {
            return Write(commands.ToArray());
        }

        public bool Write(params Command[] commands)
        {
            Returns info = null;
            byte[] outReport = new byte[ReportLength];
            byte[] inReport = null;

            MakePacket(outReport, commands);
            inReport = RawReadWrite(outReport);
            if (inReport != null)
            {
                info = ParsePacket(commands, inReport);
                // Applies the same checks as ReadWrite but keeps only the outcome.
                if ((info != null) && (info.Count == commands.Length))
                {
                    bool fail = false;
                    for (int i = 0; i < info.Count; i++)
                    {
                        if ((info[i].Status != 0) || (info[i].Data.Length == 0))
                        {
                            fail = true;
                            break;
                        }
                    }

                    if (fail)
                        info = null;
                }
            }

            return info != null;
        }


        public byte[] Send(byte[] data)
        {
            byte[] outReport = new byte[Hid.Size];
            // The first byte is 0x0f. In the new protocol byte 1 holds the payload length and the
            // data starts at byte 2; otherwise the data starts at byte 1. For example, 3 bytes in
            // the new protocol give a report starting 0x0f, 0x03 and then the data.
            outReport[0] = 0x0f;

            if (NewProtocol)
            {
                outReport[1] = (byte)data.Length;
                Buffer.BlockCopy(data, 0, outReport, 2, data.Length);

            }
            else
            {
                Buffer.BlockCopy(data, 0, outReport, 1, data.Length);
            }
            return RawReadWrite(outReport);
        }

        public byte[] SendWithCRC(byte[] data, ref uint Error)
        {
            // The report is one byte shorter than Hid.Size, starts with 0x09, and gets its
            // checksum from Checksum.AddChecksum before sending. This overload returns the reply
            // without checking its checksum and passes the error code back.
            var report = new byte[Hid.Size - 1];
            report[0] = 0x09;
            Buffer.BlockCopy(data, 0, report, 1, data.Length);
            Checksum.AddChecksum(ref report);
            return RawReadWrite(report, ref Error);
        }


        public byte[] SendWithCRC(byte[] data)
        {
            var report = new byte[Hid.Size - 1];
            report[0] = 0x09;
            Buffer.BlockCopy(data, 0, report, 1, data.Length);
            Checksum.AddChecksum(ref report);
            var inreport = RawReadWrite(report);
            // A reply whose checksum fails is dropped, and null is returned.
            if (inreport != null)
                if (Checksum.CheckChecksum(inreport))
                    return inreport;

            return null;
            
        }

        //-------------------------------------------------
        // Close.  Release device
        //-------------------------------------------------
        internal void Close()
        {
            Hid.Close();
        }



        public int Pid { get { return Hid.Pid; } }
    }
}
