using System;
using System.IO;
using HidSharp;

namespace BelmeVo.PlugIns
{
    /// <summary>
    /// One USB HID bridge: writes a report and reads the answer. A HidSharp device is opened as a
    /// stream; any other stream with its product id and report length can stand in for one.
    /// </summary>
    public class Hid
    {
        public const uint ERROR_TIMEOUT = 0x102;
        public const uint ERROR_DEVICE_NOT_CONNECTED = 0x48F;

        private readonly Stream stream;

        public int Pid { get; private set; }
        public int Size { get; private set; }
        public bool IsConnected { get; private set; }

        public Hid(HidDevice device)
            : this(device.Open(), device.ProductID, device.GetMaxOutputReportLength())
        {
        }

        public Hid(Stream stream, int pid, int size)
        {
            this.stream = stream;
            if (stream.CanTimeout)
            {
                stream.ReadTimeout = 1000;
            }
            Pid = pid;
            Size = size;
            IsConnected = true;
        }

        /// <summary>
        /// Returns the answer, or null with error set: 0x102 when none came in time, 0x48F when
        /// the device is gone.
        /// </summary>
        public byte[] SendReceive(byte[] report, ref uint error)
        {
            using (SimpleIO.usbGlobalMutex.GetLock())
            {
                try
                {
                    stream.Write(report, 0, report.Length);
                    byte[] answer = new byte[Size];
                    int count = stream.Read(answer, 0, answer.Length);
                    Array.Resize(ref answer, count);
                    error = 0;
                    return answer;
                }
                catch (TimeoutException)
                {
                    error = ERROR_TIMEOUT;
                }
                catch (IOException)
                {
                    error = ERROR_DEVICE_NOT_CONNECTED;
                    IsConnected = false;
                }
                catch (ObjectDisposedException)
                {
                    error = ERROR_DEVICE_NOT_CONNECTED;
                    IsConnected = false;
                }
                return null;
            }
        }

        public void Close()
        {
            IsConnected = false;
            stream.Close();
        }
    }
}
