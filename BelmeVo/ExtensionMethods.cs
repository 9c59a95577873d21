/*
 * Holds extension helpers: double-array sums and averages, a lazy shuffle, significant-digit
 * rounding, and WinForms thread and scroll helpers. It also has typed Device parameter access and
 * AddCallback, which announces a new Device to a backend once per IsNew by checking and then
 * clearing that flag. DeviceParam lists parameter key names as constants.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelmeVo
{
    public static class ExtensionMethods
    {
        public static double Average(this double[] d)
        {
            double a = 0;
            for (int i = 0; i < d.Length; i++)
            {
                a += d[i];
            }
            // An empty array divides 0 by 0 and gives NaN.
            return a / d.Length;
        }

        public static void AddCallback (this Device device, BackendPlugIn backend, Func<Device, bool, bool> func)
        {
            if (device.IsNew)
            {
                // The callback runs first with HasData, and its return value is ignored. If it
                // marked the device Removed, no New event is raised. NotNew at the end makes later
                // calls do nothing until Reset.
                func.Invoke(device, device.HasData);
                if (!device.Removed)
                {
                    backend.RaiseBackendEvent(new BackendPlugIn.EventArgs(backend, device, BackendPlugIn.EventArgs.UpdateReason.New, "", func));
                }
                device.NotNew();
            }
        }

        /// <summary>
        /// Stores a parameter; the value goes through TextObject's conversions.
        /// </summary>
        public static void Set(this Device device, string name, TextObject value)
        {
            device.Parameter[name] = value;
        }

        /// <summary>
        /// Reads a parameter as T. A missing or empty parameter gives default(T).
        /// </summary>
        public static T Get<T>(this Device device, string name)
        {
            // Reading through the indexer adds an empty entry when the name is missing, so Get
            // also creates the key. Convert.ChangeType parses with the current culture.
            string text = device.Parameter[name];
            if (text == "")
            {
                return default(T);
            }
            return (T)Convert.ChangeType(text, typeof(T));
        }

        public static void AddCallback(this Device device, BackendPlugIn backend)
        {
            if (device.IsNew)
            {
                backend.RaiseBackendEvent(new BackendPlugIn.EventArgs(backend, device, BackendPlugIn.EventArgs.UpdateReason.New, "", null));
                device.NotNew();
            }
        }

        public static double Sum(this Array array)
        {
            double result = 0.0;

            // Only double arrays are summed; any other element type gives 0.
            if (array.GetType().GetElementType() == typeof(double))
            {
                double[] d = array as double[];

                for (int i = 0; i < array.Length; ++i)
                {
                    result += d[i];
                }
            }

            return result;
        }

        public static IEnumerable<T> Shuffle<T>(
            this IEnumerable<T> source)
        {
            return Shuffle(source, new Random());
        }

        public static IEnumerable<T> Shuffle<T>(
            this IEnumerable<T> source, Random rng)
        {
            // The checks sit outside the iterator so they throw at the call, not on first
            // enumeration.
            if (source == null) throw new ArgumentNullException("source");
            if (rng == null) throw new ArgumentNullException("rng");

            return ShuffleIterator(source, rng);
        }

        private static IEnumerable<T> ShuffleIterator<T>(
            this IEnumerable<T> source, Random rng)
        {
            List<T> buffer = System.Linq.Enumerable.ToList(source);

            for (int i = 0; i < buffer.Count; i++)
            {
                // Each step picks an index from i to the end, yields that item and moves buffer[i]
                // into its slot, so unyielded items always lie after i. E.g. [a,b,c] with j=2
                // yields c and leaves [a,b,a], and the next pick is among b and a.
                int j = rng.Next(i, buffer.Count);
                yield return buffer[j];

                buffer[j] = buffer[i];
            }
        }

        public static double RoundDigits(this double number, int digits)
        {
            // Rounds to digits significant digits. E.g. 1234.5 with 2: Log10 is about 3.09,
            // ceiling 4, num 100, 12.345 plus 0.5 truncates to 12, giving 1200. A negative number
            // gives NaN since its Log10 is NaN, and zero returns unchanged.
            if (number != 0)
            {
                double num = Math.Pow(10, Math.Ceiling(Math.Log10(number)) - digits);

                number = (int)((number / num) + 0.5) * num;
            }

            return number;
        }

        public static void InvokeIfRequired(this Control control, MethodInvoker action)
        {
            // Runs the action synchronously on the control's UI thread, directly when already on
            // it.
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        private const Int32 WM_VSCROLL = 0x0115;
        private const Int32 SB_BOTTOM = 7;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, Int32 wMsg, IntPtr wParam, IntPtr lParam);

        public static void ScrollToBottom(this ListBox box)
        {
            // Reading Handle on a disposed control would fail. SB_BOTTOM with WM_VSCROLL scrolls
            // to the last item.
            if (!box.IsDisposed)
            {
                SendMessage(box.Handle, WM_VSCROLL, (IntPtr)SB_BOTTOM, IntPtr.Zero);
            }
        }

    }

    /// <summary>
    /// Parameter names shared by the fan, pump and temperature devices of the cooling nodes.
    /// </summary>
    public static class DeviceParam
    {
        /// <summary>
        /// Device reads Channel and Mode through string literals, so these values must stay equal
        /// to them.
        /// </summary>
        public const string Channel = "Channel";
        public const string Mode = "Mode";
        public const string TargetPwm = "TargetPwm";
        public const string TargetRpm = "TargetRpm";
        public const string MaxRpm = "MaxRpm";
        public const string CurveRpm = "CurveRpm";
        public const string CurveTemp = "CurveTemp";
        public const string Detected = "Detected";
        public const string PinMode = "PinMode";
    }
}
