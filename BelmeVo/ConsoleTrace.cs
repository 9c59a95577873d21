using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;


namespace BelmeVo
{
    public static class ConsoleTrace
    {
        static OurConsoleListener consoleListener;

        static EventLog app_log = null;

        static Dictionary<string, DateTime> msg_overflow = new Dictionary<string, DateTime>();

        static int loggingLevel = 0;

        static ConsoleTraceForm debugForm;

        /// <summary>
        /// The form is made once, on an STA thread of its own that runs its message loop until
        /// the form is closed; later calls show it again.
        /// </summary>
        public static void ShowDebugWindow()
        {
            ConsoleTraceForm form = debugForm;
            if (form != null && !form.IsDisposed)
            {
                form.Invoke(new Action(form.ShowForm));
                return;
            }

            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                debugForm = new ConsoleTraceForm();
                debugForm.ShowForm();
                shown.Set();
                Application.Run();
            });
            thread.Name = "Debug Window";
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            shown.WaitOne();
        }

        public static void HideDebugWindow()
        {
            ConsoleTraceForm form = debugForm;
            if (form != null && !form.IsDisposed)
            {
                form.Invoke(new Action(form.HideForm));
            }
        }


        static ConsoleTrace()
        {
#if TRACE
            loggingLevel = int.Parse(Settings.Get("LoggingLevel", "1"));
            if (loggingLevel > 0)
            {
                consoleListener = new OurConsoleListener();
                System.Diagnostics.Trace.Listeners.Add(consoleListener);
            }
#endif
            EventLog[] logs = EventLog.GetEventLogs();
            foreach (EventLog log in logs)
            {
                if (log.Log == "Application")
                {
                    app_log = log;
                    break;
                }
            }
            if (app_log != null)
            {
                app_log.Source = "BelmeVo";
            }
        }

        static int distance(string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            int[,] d = new int[n + 1, m + 1];

            if (n == 0)
            {
                return m;
            }
            if (m == 0)
            {
                return n;
            }

            for (int i = 0; i <= n; d[i, 0] = i++);
            for (int j = 0; j <= m; d[0, j] = j++);

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }
            return d[n, m];
        }

        static bool check_msg(string str, int time_out)
        {
            bool ret = true;
            if (msg_overflow.ContainsKey(str))
            {
                TimeSpan diff = DateTime.Now - msg_overflow[str];
                if (diff.TotalMilliseconds < time_out)
                {
                    ret = false;
                }
            }
            else
            {
                List<KeyValuePair<string, DateTime>> list = msg_overflow.ToList();
                foreach (var item in list)
                {
                    if (((double)distance(item.Key, str) / (double)Math.Max(item.Key.Length, str.Length)) < 0.05)
                    {
                        TimeSpan diff = DateTime.Now - item.Value;
                        if (diff.TotalMilliseconds < time_out)
                        {
                            ret = false;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            if (ret)
            {
                msg_overflow[str] = DateTime.Now;
            }
            return ret;
        }

        public static void TraceInformation(string str)
        {
            if (loggingLevel == 3)
            {
#if TRACE
                System.Diagnostics.Trace.TraceInformation("I:" + str);
#endif
            }
        }

        public static void TraceWarning(string str)
        {
            if (loggingLevel > 1)
            {
                if (app_log != null)
                {
                    if (check_msg(str, 240000))
                    {
                        app_log.WriteEntry(str, EventLogEntryType.Warning);
                    }
                }
#if TRACE
                System.Diagnostics.Trace.TraceWarning("W:" + str);
#endif
            }
        }

        public static void TraceError(string str)
        {
            if (loggingLevel > 0)
            {
                if ((app_log != null) && (check_msg(str, 30000)))
                {
                    app_log.WriteEntry(str, EventLogEntryType.Error);
                }
            }
#if TRACE
            System.Diagnostics.Trace.TraceError("E:" + str);
#endif
        }

        internal class OurConsoleListener : TraceListener
        {
            /// <summary>
            /// Trace's TraceError and the like write only their header here; the line itself comes
            /// to WriteLine.
            /// </summary>
            public override void Write(string s)
            {
            }

            /// <summary>
            /// Passes the line to the open debug window, red for errors ("E:"), orange for warnings
            /// ("W:"), black for the rest.
            /// </summary>
            public override void WriteLine(string s)
            {
                ConsoleTraceForm form = debugForm;
                if (form == null || form.IsDisposed || !form.IsHandleCreated)
                {
                    return;
                }

                Color color = s.StartsWith("E:") ? Color.Red : s.StartsWith("W:") ? Color.DarkOrange : Color.Black;
                form.BeginInvoke(new Action(() => form.AppendText(s, color)));
            }
        }
    }
}
