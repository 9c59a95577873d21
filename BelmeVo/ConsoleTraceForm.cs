/*
 * Collects trace lines and shows them, coloured, in an owner-drawn list box. AppendText moves each
 * line onto the form's thread, can drop it by a five-character ID from a "{ID-...} " tag, and
 * queues it in Buffer. refreshList later moves the queued lines into listBox, either at once or
 * when the one-second timer fires. Pausing stops the timer-driven moves, so lines pile up in
 * Buffer. ShowForm and HideForm empty both the queue and the list, and closing the form ends its
 * thread's message loop.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Linq.Expressions;

namespace BelmeVo
{
    public class ConsoleTraceForm : Form
    {
        /// <summary>
        /// Add hides List&lt;T&gt;.Add rather than overriding it, so the cap holds only for calls
        /// made through a LimitedList reference. At the cap, the oldest item is removed before the
        /// new one goes in.
        /// </summary>
        internal class LimitedList<T> : List<T>
        {
            private int maximum;

            public LimitedList(int maximum)
            {
                this.maximum = maximum;
            }

            public new void Add(T item)
            {
                if (this.Count == this.maximum)
                {
                    this.RemoveAt(0);
                }
                base.Add(item);
            }
        }

        /// <summary>
        /// Pending lines not yet in listBox. While paused, it keeps only the newest 1000 and drops
        /// older ones.
        /// </summary>
        LimitedList<ListItem> Buffer = new LimitedList<ListItem>(1000);

        /// <summary>
        /// While true, timer ticks do not call refreshList, and every new line goes to Buffer.
        /// </summary>
        private bool list_paused = false;

        private struct ListItem
        {
            public string Text;
            public Color Color;

            public ListItem(string s, Color c)
            {
                Text = s;
                Color = c;
            }
        }

        public bool IsClosing = false;

        private System.ComponentModel.IContainer components = null;
        private CheckBox filterEnable;
        private Button pauseButton;
        private TextBox filterID;
        private ListBox listBox;
        private System.Windows.Forms.Timer bufferTimer;

        public ConsoleTraceForm()
        {
            InitializeComponent();
            filterID.AutoCompleteMode = AutoCompleteMode.Append;
            filterID.AutoCompleteSource = AutoCompleteSource.CustomSource;
            // The box suggests every ID that AppendText has seen so far.
            filterID.AutoCompleteCustomSource = knownIDs;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.filterEnable = new CheckBox();
            this.pauseButton = new Button();
            this.filterID = new TextBox();
            this.listBox = new ListBox();
            this.bufferTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // filterEnable
            // 
            this.filterEnable.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.filterEnable.AutoSize = true;
            this.filterEnable.Location = new Point(200, 11);
            this.filterEnable.Name = "filterEnable";
            this.filterEnable.Size = new Size(76, 17);
            this.filterEnable.TabIndex = 0;
            this.filterEnable.Text = "Filter by ID";
            this.filterEnable.UseVisualStyleBackColor = true;
            this.filterEnable.CheckedChanged += new EventHandler(this.filterEnable_CheckedChanged);
            // 
            // pauseButton
            // 
            this.pauseButton.Dock = DockStyle.Bottom;
            this.pauseButton.Location = new Point(0, 230);
            this.pauseButton.Name = "pauseButton";
            this.pauseButton.Size = new Size(284, 32);
            this.pauseButton.TabIndex = 1;
            this.pauseButton.Text = "Pause Scrolling";
            this.pauseButton.UseVisualStyleBackColor = true;
            this.pauseButton.Click += new EventHandler(this.pauseButton_Click);
            // 
            // filterID
            // 
            this.filterID.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.filterID.Location = new Point(12, 9);
            this.filterID.Name = "filterID";
            this.filterID.Size = new Size(178, 20);
            this.filterID.TabIndex = 2;
            // 
            // listBox
            // 
            this.listBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listBox.BackColor = SystemColors.Control;
            this.listBox.BorderStyle = BorderStyle.None;
            this.listBox.DrawMode = DrawMode.OwnerDrawFixed;
            this.listBox.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.listBox.FormattingEnabled = true;
            this.listBox.IntegralHeight = false;
            this.listBox.Location = new Point(0, 38);
            this.listBox.Name = "listBox";
            this.listBox.ScrollAlwaysVisible = true;
            this.listBox.SelectionMode = SelectionMode.None;
            this.listBox.Size = new Size(284, 192);
            this.listBox.TabIndex = 3;
            this.listBox.DrawItem += new DrawItemEventHandler(this.listBox_DrawItem);
            // 
            // bufferTimer
            // 
            this.bufferTimer.Interval = 1000;
            this.bufferTimer.Tick += new EventHandler(this.bufferTimer_Tick);
            // 
            // ConsoleTraceForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 262);
            this.Controls.Add(this.pauseButton);
            this.Controls.Add(this.listBox);
            this.Controls.Add(this.filterID);
            this.Controls.Add(this.filterEnable);
            this.DoubleBuffered = true;
            this.Name = "ConsoleTraceForm";
            this.Text = "BelmeVo Debug Window";
            this.FormClosing += new FormClosingEventHandler(this.ConsoleTraceForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void listBox_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            int index = e.Index;
            if (index >= 0)
            {
                // Every item in listBox is a ListItem added by refreshList, so the cast holds.
                ListItem li = (ListItem)listBox.Items[index];
                // Draw the background of the ListBox control for each item.
                e.DrawBackground();
                using (Brush brush = new SolidBrush(li.Color))
                {
                    e.Graphics.DrawString(li.Text, e.Font, brush, listBox.GetItemRectangle(index).Location);
                }
                e.DrawFocusRectangle();
            }
        }

        AutoCompleteStringCollection knownIDs = new AutoCompleteStringCollection();

        private void filterEnable_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void pauseButton_Click(object sender, EventArgs e)
        {
            // Pausing first flushes pending lines once, so the frozen list is up to date.
            // Unpausing relies on the next timer tick to flush.
            list_paused = !list_paused;
            if (list_paused)
            {
                if (this.Buffer.Count > 0)
                {
                    refreshList();
                }
                pauseButton.Text = "Unpause Scrolling";
            }
            else
            {
                pauseButton.Text = "Pause Scrolling";
            }
        }

        private void bufferTimer_Tick(object sender, EventArgs e)
        {
            if (!list_paused)
            {
                refreshList();
            }
        }

        private void ConsoleTraceForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            bufferTimer.Stop();
            IsClosing = true;
            // Ends the message loop that ShowDebugWindow started with Application.Run on this
            // form's thread. A later ShowDebugWindow sees the disposed form and builds a new one.
            Application.ExitThread();
        }

        void refreshList()
        {
            bool locked = false;
            try
            {
                // The ref flag makes the finally block release the lock only if it was actually
                // taken.
                Monitor.Enter(this.Buffer, ref locked);

                bufferTimer.Enabled = false;
                listBox.BeginUpdate();

                foreach (ListItem li in this.Buffer)
                {
                    listBox.Items.Add(li);
                    // listBox keeps at most 1000 rows, dropping the oldest row first.
                    if (listBox.Items.Count > 1000)
                    {
                        listBox.Items.RemoveAt(0);
                    }
                    listBox.ScrollToBottom();
                }
                this.Buffer.Clear();
                listBox.EndUpdate();
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(this.Buffer);
                }
            }
        }

        public void AppendText(string s, Color c)
        {
            if (this.IsDisposed) return;

            if (!this.Visible) return;

            // Lines from other threads are passed to the form's thread, which alone touches the
            // controls, the timer and Buffer.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => AppendText(s, c)));
                return;
            }

            // The tag is parsed only when "{ID-" appears after the first character and "} "
            // follows it. For "x {ID-12345} msg", index becomes 6 and index2 is 11, so id is
            // "12345".
            int index = s.IndexOf("{ID-");
            int index2 = (index > 0) ? s.IndexOf("} ", index) : -1;
            if (index2 > 0)
            {
                index += 4;

                string id = s.Substring(index, index2 - index);
                // knownIDs collects each distinct ID once, for the filter box's autocomplete.
                if (!knownIDs.Contains(id))
                {
                    this.Invoke(new Action(() => { knownIDs.Add(id); }));
                }

                if (this.filterEnable.Checked)
                {
                    // The filter applies only when the box holds exactly five characters. Lines
                    // without a tag always pass.
                    if (this.filterID.Text.Length == 5)
                    {
                        if (id != this.filterID.Text)
                        {
                            return;
                        }
                    }
                }
            }

            // While paused, or while fewer than three lines are pending, the line is queued and
            // the timer is restarted. Restarting the timer resets its one-second countdown. When
            // three lines are already pending, the next line flushes all four at once.
            if (this.list_paused || (Buffer.Count < 3))
            {
                bufferTimer.Enabled = false;
                bufferTimer.Interval = 1000;
                bufferTimer.Enabled = true;
                Buffer.Add(new ListItem(s, c));
            }
            else
            {
                listBox.InvokeIfRequired(() =>
                    {
                        Buffer.Add(new ListItem(s, c));
                        refreshList();
                    });
            }
        }

        public void AppendText(string s)
        {
            AppendText(s, Color.Black);
        }

        public void ShowForm()
        {
            // Showing starts with an empty view. The timer stays stopped until the next AppendText
            // restarts it.
            this.Buffer.Clear();
            listBox.Items.Clear();
            this.Show();
            bufferTimer.Stop();
        }

        public void HideForm()
        {
            this.Hide();
            this.Buffer.Clear();
            listBox.Items.Clear();
            bufferTimer.Stop();
        }
    }
}
