using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BelmeVo.Tests
{
    public class DebugWindowTests
    {
        [Fact]
        public void DebugWindowShowsTraceLinesWhileOpen()
        {
            ConsoleTrace.ShowDebugWindow();
            var form = (ConsoleTraceForm)typeof(ConsoleTrace).GetField("debugForm", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var list = (ListBox)typeof(ConsoleTraceForm).GetField("listBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Func<object[]> items = () => (object[])form.Invoke(new Func<object[]>(() => { var a = new object[list.Items.Count]; list.Items.CopyTo(a, 0); return a; }));
            Func<object, string, object> field = (item, name) => item.GetType().GetField(name).GetValue(item);

            ConsoleTrace.TraceError("debug window test");
            for (int i = 0; i < 100 && items().Length == 0; i++)
            {
                Thread.Sleep(50);
            }
            object line = Assert.Single(items());
            Assert.Equal("E:debug window test", field(line, "Text"));
            Assert.Equal(Color.Red, field(line, "Color"));

            // Lines from this (non-UI) thread show too, one with an unclosed id tag among them.
            form.AppendText("x {ID-12 no close");
            form.AppendText("W:from a worker", Color.DarkOrange);
            for (int i = 0; i < 100 && items().Length < 3; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(new[] { "E:debug window test", "x {ID-12 no close", "W:from a worker" }, Array.ConvertAll(items(), item => (string)field(item, "Text")));

            ConsoleTrace.HideDebugWindow();
            Assert.False((bool)form.Invoke(new Func<bool>(() => form.Visible)));
            ConsoleTrace.TraceError("while hidden");
            Thread.Sleep(1500);
            Assert.Empty(items());
        }
    }
}
