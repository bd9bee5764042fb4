namespace BelneDex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// A form that hosts one control over its own LAN file, as a program joins it, and keeps the
    /// events the control raises.
    /// </summary>
    internal sealed class ControlHost : IDisposable
    {
        #region fields
        public readonly string LanFile = Path.GetTempFileName();
        public readonly List<EventArgs> Events = new List<EventArgs>();
        private readonly Form form = new Form();
        private readonly RefreshCountingCtrl ctrl = new RefreshCountingCtrl();
        #endregion fields

        public ControlHost(params string[] lan)
        {
            this.WriteLan(lan);
            Environment.SetEnvironmentVariable("SCANPACK_LAN", this.LanFile);
            this.ctrl.EvrariaScannerLocked += (sender, e) => this.Events.Add(e);
            this.ctrl.EvrariaScannerUnLocked += (sender, e) => this.Events.Add(e);
            this.ctrl.ScanPackError += (sender, e) => this.Events.Add(e);
            this.form.Controls.Add(this.ctrl);
            this.form.Show();
            this.WaitForRefresh();
        }

        public DataGridView Grid
        {
            get { return (DataGridView)this.ctrl.Controls.Find("dgvScanners", true)[0]; }
        }

        public TextBox Filter
        {
            get { return (TextBox)this.ctrl.Controls.Find("txtFilterByName", true)[0]; }
        }

        /// <summary>
        /// Names of the rows the grid shows, in its order.
        /// </summary>
        public string[] Names
        {
            get { return this.Grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Name"].Value).ToArray(); }
        }

        /// <summary>
        /// Wait callbacks the control has had, its form disposed or not.
        /// </summary>
        public int Callbacks
        {
            get { return this.ctrl.Callbacks; }
        }

        public void WriteLan(params string[] lan)
        {
            File.WriteAllLines(this.LanFile, lan);
        }

        public DataRowView Row(string name)
        {
            return this.Grid.Rows.Cast<DataGridViewRow>().Select(r => (DataRowView)r.DataBoundItem).Single(r => (string)r["Name"] == name);
        }

        /// <summary>
        /// Clicks the named button column's cell in the row of the named scanner.
        /// </summary>
        public void Click(string name, string column)
        {
            int row = Array.IndexOf(this.Names, name);
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(this.Grid, new object[] { new DataGridViewCellEventArgs(this.Grid.Columns[column].Index, row) });
        }

        /// <summary>
        /// Pumps the form's messages until a refresh has run from start to end.
        /// </summary>
        public void WaitForRefresh()
        {
            int seen = this.ctrl.Refreshes;
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (this.ctrl.Refreshes == seen)
            {
                Assert.True(DateTime.Now < limit, "no refresh within 10 s");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            this.form.Dispose();
            File.Delete(this.LanFile);
        }

        /// <summary>
        /// Counts the refreshes: each count is queued on the UI thread behind the refresh it
        /// follows.
        /// </summary>
        private sealed class RefreshCountingCtrl : LaserDiscoveryCtrl
        {
            public int Refreshes;
            public int Callbacks;

            protected override void EvrariaLasersDiscoveryMonitorCallback(object state, bool timedOut)
            {
                base.EvrariaLasersDiscoveryMonitorCallback(state, timedOut);
                Interlocked.Increment(ref this.Callbacks);
                try
                {
                    if (timedOut)
                        this.BeginInvoke((MethodInvoker)(() => this.Refreshes++));
                }
                catch (InvalidOperationException)
                {
                    // the host's form is disposed, and the registration's last callback comes after it
                }
            }
        }
    }
}
