/*
 * Shows the scanners that the ScanPack library reports in a grid that can be filtered by name, and
 * lets the user lock or unlock one of them from image buttons in each row. OnLoad builds the
 * name-keyed table, binds it, adds the button columns and starts a thread-pool wait that fires the
 * poll callback about once a second. The callback posts its work to the UI thread, where it adds
 * new names, updates status text and icon, and marks vanished names unavailable. A click stops
 * that wait, calls the library, records the outcome in a shared name-to-status dictionary, raises
 * an event and restarts the wait.
 */
namespace BelneDex
{
    using System;
    using System.Data;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using ScanPackHelper;
    using System.Reflection;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Threading;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;

    public class LaserDiscoveryCtrl : UserControl
    {
        #region fields
        /// <summary>
        /// Carries the wait registration into the callback so the callback can unregister it; the
        /// handle is stored only after RegisterWaitForSingleObject has returned.
        /// </summary>
        internal class TaskInfo { public RegisteredWaitHandle handle = null; }

        // instance components
        private IContainer components = null;
        private SplitContainer splitContainer1;
        private Label lblFilterByName;
        private DataGridView dgvScanners;
        private TextBox txtFilterByName;

        // events
        public event EventHandler EvrariaScannerLocked;
        public event EventHandler EvrariaScannerUnLocked;
        public event EventHandler ScanPackError;

        // class level fields
        private string ScannerNameSelected = string.Empty;
        /// <summary>
        /// Poll period in milliseconds, used as the timeout of the thread-pool wait: each timeout
        /// without a stop signal runs one poll.
        /// </summary>
        private int checkIpglasersConfigurationInterval = 1000;
        /// <summary>
        /// Stop signal for the poll: Reset before each registration, Set to make the pending wait
        /// complete without a timeout so the callback unregisters itself.
        /// </summary>
        private AutoResetEvent _stop = new AutoResetEvent(false);
        /// <summary>
        /// Last known state per scanner name, shared by the click handler and the poll's UI-thread
        /// work; READY is written only after a successful lock, and it is what lets a scanner the
        /// library reports busy show the ready icon.
        /// </summary>
        private Dictionary<string, EvrariaLaserLANConnectionStatus> scannersLANStatus = new Dictionary<string, EvrariaLaserLANConnectionStatus>();

        // images of button
        private byte[] imgAvail;
        /// <summary>
        /// Status icon bytes, like imgAvail above, cached once in OnLoad so each poll assigns the
        /// same arrays to StatusImage; each is null when its resource failed to load.
        /// </summary>
        private byte[] imgUnAvail;
        private byte[] imgBusy;
        private byte[] imgReadyToGo;

        /// <summary>
        /// Backing table keyed on Name; the grid shows its DefaultView, which sorts by name and
        /// which the filter box narrows.
        /// </summary>
        private DataTable Scanners_Table;


        /// <summary>
        /// Stays false until the first cell click; while false, every binding pass clears the grid
        /// selection.
        /// </summary>
        private volatile bool firstSelectionByUser = false;
        /// <summary>
        /// Cleared when a click lands on a data row and set again only at the end of the next
        /// poll's UI work, so clicks in between are ignored.
        /// </summary>
        private volatile bool allowUserToClickButtons = true;
        #endregion fields

        #region Constructor, Destructor and Dispose
        public LaserDiscoveryCtrl()
        {
            this.InitializeComponent();
            // Hooked before OnLoad sets the data source, so the very first binding pass is already
            // caught.
            this.dgvScanners.DataBindingComplete += dgvScanners_DataBindingComplete;
        }

        /// <summary>
        /// Disposes only the designer container; the poll callback checks IsDisposed on its own to
        /// drop its wait registration.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion Constructor, Destructor, and Dispose

        #region Designer Code
        /// <summary>
        /// Designer layout: a read-only, single-row-select grid fills the upper panel of a
        /// horizontal split, and the filter label and box sit anchored bottom right in the lower
        /// panel.
        /// </summary>
        private void InitializeComponent()
        {
            this.dgvScanners = new System.Windows.Forms.DataGridView();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lblFilterByName = new System.Windows.Forms.Label();
            this.txtFilterByName = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.dgvScanners)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // dgvScanners
            // 
            this.dgvScanners.AllowUserToAddRows = false;
            this.dgvScanners.AllowUserToDeleteRows = false;
            this.dgvScanners.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.dgvScanners.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvScanners.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvScanners.Location = new System.Drawing.Point(0, 0);
            this.dgvScanners.MultiSelect = false;
            this.dgvScanners.Name = "dgvScanners";
            this.dgvScanners.ReadOnly = true;
            this.dgvScanners.RowHeadersVisible = false;
            this.dgvScanners.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvScanners.ShowEditingIcon = false;
            this.dgvScanners.Size = new System.Drawing.Size(369, 142);
            this.dgvScanners.TabIndex = 0;
            // 
            // splitContainer1
            // 
            this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.dgvScanners);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.lblFilterByName);
            this.splitContainer1.Panel2.Controls.Add(this.txtFilterByName);
            this.splitContainer1.Size = new System.Drawing.Size(373, 194);
            this.splitContainer1.SplitterDistance = 146;
            this.splitContainer1.TabIndex = 1;
            // 
            // lblFilterByName
            // 
            this.lblFilterByName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.lblFilterByName.Location = new System.Drawing.Point(141, 14);
            this.lblFilterByName.Name = "lblFilterByName";
            this.lblFilterByName.Size = new System.Drawing.Size(110, 23);
            this.lblFilterByName.TabIndex = 8;
            this.lblFilterByName.Text = "Filter by name:";
            this.lblFilterByName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // txtFilterByName
            // 
            this.txtFilterByName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.txtFilterByName.Location = new System.Drawing.Point(257, 17);
            this.txtFilterByName.Name = "txtFilterByName";
            this.txtFilterByName.Size = new System.Drawing.Size(84, 20);
            this.txtFilterByName.TabIndex = 7;
            this.txtFilterByName.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // LaserDiscoveryCtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.splitContainer1);
            this.Name = "LaserDiscoveryCtrl";
            this.Size = new System.Drawing.Size(373, 194);
            ((System.ComponentModel.ISupportInitialize)(this.dgvScanners)).EndInit();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion Designer Code

        #region Private Methods
        /// <summary>
        /// Runs after each binding pass; until the user has clicked a cell it removes the automatic
        /// selection so that no scanner looks chosen.
        /// </summary>
        void dgvScanners_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            if (!this.firstSelectionByUser)
            {
                this.dgvScanners.ClearSelection();
                this.dgvScanners.CurrentCell = null;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // keep images ready to go
            this.imgAvail = this.ImageToByteArray("AvailableToAnyApp.ico", ImageFormat.Icon);
            this.imgUnAvail = this.ImageToByteArray("UnAvailable.ico", ImageFormat.Icon);
            this.imgBusy = this.ImageToByteArray("LockedByAnotherApp.png", ImageFormat.Png);
            this.imgReadyToGo = this.ImageToByteArray("LockedByThisApp.ico", ImageFormat.Icon);

            // associate the table with the dataGridView
            if (Scanners_Table == null)
                Scanners_Table = CreateScannersTable();

            // Columns are generated from the table, so Name, Status and StatusImage exist as grid
            // columns only after DataSource is set below; the column lookups that follow depend on
            // that order.
            dgvScanners.AutoGenerateColumns = true;
            dgvScanners.DataSource = Scanners_Table;

            // hide the status column
            if (dgvScanners.Columns["Status"] != null)
                dgvScanners.Columns["Status"].Visible = false;
            // The byte[] column is generated as an image column, so it shows the status icons
            // under the header Status while the text column stays hidden.
            if (dgvScanners.Columns["StatusImage"] != null)
                dgvScanners.Columns["StatusImage"].HeaderText = "Status";

            // Lock Button 
            DataGridViewImageColumn im = new DataGridViewImageColumn();
            // A missing or unreadable Lock.png is ignored; the column is still added, only without
            // its image.
            try
            {
                im.Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(this.GetEmbeddedResourcePath() + "Lock.png"));
            }
            catch (Exception)
            {
            }
            // Unbound column appended after the generated ones; every row shows the same image,
            // and its Name is what the click handler matches.
            this.dgvScanners.Columns.Add(im);
            im.HeaderText = "Lock";
            im.Name = "LockButton";

            // Unlock Button 
            DataGridViewImageColumn imReady = new DataGridViewImageColumn();
            try
            {
                imReady.Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(this.GetEmbeddedResourcePath() + "Unlock.png"));
            }
            catch
            {
            }
            // Same as the lock column; the name UnLockButton selects the unlock path in the click
            // handler.
            this.dgvScanners.Columns.Add(imReady);
            imReady.Name = "UnLockButton";
            imReady.HeaderText = "UnLock";

            this.dgvScanners.RowsDefaultCellStyle.BackColor = Color.White;
            this.dgvScanners.AlternatingRowsDefaultCellStyle.BackColor = Color.WhiteSmoke;
            // Attached only after the button columns exist, since the click handler looks columns
            // up by name.
            this.dgvScanners.CellContentClick += dgvScanners_CellContentClick;
            this.txtFilterByName.TextChanged += txtFilterByName_TextChanged;


            // setup monitoring
            StartStopEvrariaLasersDiscoveryMonitor(true);
        }

        /// <summary>
        /// Rebuilds the row filter on each change from the trimmed text; an empty box gives the
        /// pattern '%%', which matches every name, and any filter error is swallowed.
        /// </summary>
        void txtFilterByName_TextChanged(object sender, EventArgs e)
        {
            try
            {
                string name = this.txtFilterByName.Text.Trim();

                // Example: typing 50%'x yields the filter Name LIKE '%50[%]''x%', which matches
                // names containing the literal text 50%'x.
                this.Scanners_Table.DefaultView.RowFilter = string.Format("Name LIKE '%{0}%'", EscapeLikeValue(name));

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Makes text literal inside a quoted DataColumn LIKE pattern: wildcard and bracket
        /// characters are wrapped in brackets, and a single quote is doubled so it cannot end the
        /// string literal.
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '[' || c == ']' || c == '*' || c == '%')
                    sb.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    sb.Append("''");
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handles clicks on any cell, not only the buttons; the row's name is read first and only
        /// the LockButton and UnLockButton column names lead to library calls.
        /// </summary>
        private void dgvScanners_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // From the first click on, binding passes stop clearing the selection.
            if (!this.firstSelectionByUser)
                this.firstSelectionByUser = true;

            // Ignored while an earlier click is still waiting for the next poll tick to re-enable
            // clicking.
            if (!allowUserToClickButtons)
                return;

            // 1. hide the timer 
            this.StartStopEvrariaLasersDiscoveryMonitor(false);

            // 2. get the selected scanner name on 
            if (e.RowIndex >= 0)
            {
                // 3. show sync in progress
                this.allowUserToClickButtons = false;
                // The grid row follows the sorted, filtered view, so the index picks the name the
                // user actually sees on that row.
                this.ScannerNameSelected = this.dgvScanners.Rows[e.RowIndex].Cells["Name"].Value.ToString();
                // Example: a click on row 0 under the Lock column gives LockButton; a click on the
                // Name cell makes no call yet still leaves clicks disabled until the next poll. A
                // header click skips all of this but still stops and restarts the monitor.
                string senderGrid = this.dgvScanners.Columns[e.ColumnIndex].Name;
                if (senderGrid == "LockButton")
                {
                    SPK_RC scanpackRC;
                    uint handle = 0;
                    // On failure the handle may still be set, because it is copied out in a
                    // finally block.
                    scanpackRC = GetSyncDomainAndConnect(this.ScannerNameSelected, out handle);
                    if (scanpackRC == SPK_RC.SPK_RC_SUCCESS)
                    {
                        // READY is recorded as soon as the lock succeeds, even if the info query
                        // below fails.
                        if (!scannersLANStatus.Keys.Contains(this.ScannerNameSelected))
                            scannersLANStatus.Add(this.ScannerNameSelected, EvrariaLaserLANConnectionStatus.READY);
                        else
                            scannersLANStatus[this.ScannerNameSelected] = EvrariaLaserLANConnectionStatus.READY;

                        ScanPackLib.SyncDomainInformation scannerInfo = new ScanPackLib.SyncDomainInformation();
                        // Only when this query succeeds is the Locked event raised, carrying the
                        // handle and the filled info to the listener.
                        scanpackRC = (SPK_RC)ScanPackLib.spk_get_sync_domain_info(handle, ref scannerInfo);
                        if (scanpackRC != SPK_RC.SPK_RC_SUCCESS)
                        {
                            OnScanPackError(new EvrariaScannerScanPackErrorEventArgs(this.ScannerNameSelected, (uint)scanpackRC));
                        }
                        else
                        {
                            OnEvrariaScannerLocked(new EvrariaScannerLockedEventArgs(this.ScannerNameSelected, handle, scannerInfo));
                        }
                    }
                    else
                    {
                        OnScanPackError(new EvrariaScannerScanPackErrorEventArgs(this.ScannerNameSelected, (uint)scanpackRC));
                    }
                }
                else if (senderGrid == "UnLockButton")
                {
                    // Succeeds only when this control recorded the scanner as READY; otherwise no
                    // unlock is attempted and code 9 comes back.
                    SPK_RC scanpackRC = this.DisconnectAndCloseSyncDomain(this.ScannerNameSelected);
                    if (scanpackRC == SPK_RC.SPK_RC_SUCCESS)
                    {
                        // Back to AVAILABLE, so a later busy report is drawn with the busy icon
                        // rather than the ready one.
                        if (!scannersLANStatus.Keys.Contains(this.ScannerNameSelected))
                            scannersLANStatus.Add(this.ScannerNameSelected, EvrariaLaserLANConnectionStatus.AVAILABLE);
                        else
                            scannersLANStatus[this.ScannerNameSelected] = EvrariaLaserLANConnectionStatus.AVAILABLE;

                        this.OnEvrariaScannerUnLocked(new EvrariaScannerUnLockedEventArgs(this.ScannerNameSelected));
                    }
                    else
                        OnScanPackError(new EvrariaScannerScanPackErrorEventArgs(this.ScannerNameSelected, (uint)scanpackRC));
                }
            }

            // 4. show timer again
            this.StartStopEvrariaLasersDiscoveryMonitor(true);
        }

        /// <summary>
        /// Starting registers a fresh wait each time with executeOnlyOnce false, so the callback
        /// repeats every interval until _stop is set; stopping only signals the event and leaves
        /// the unregistering to the callback.
        /// </summary>
        private void StartStopEvrariaLasersDiscoveryMonitor(bool start)
        {
            TaskInfo ti = new TaskInfo();
            if (start)
            {
                // Reset first: an AutoResetEvent left signaled by a stop that no wait consumed
                // would end the new wait at once.
                _stop.Reset();
                ti.handle = ThreadPool.RegisterWaitForSingleObject(
                    _stop,                    // event to wait for
                    new WaitOrTimerCallback(this.EvrariaLasersDiscoveryMonitorCallback), // delegate to execute 
                    ti,     // object to pass 
                    this.checkIpglasersConfigurationInterval, // timeout
                    false);
            }
            else
            {
                _stop.Set();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread: timedOut false means _stop was set, timedOut true is one
        /// poll tick.
        /// </summary>
        protected virtual void EvrariaLasersDiscoveryMonitorCallback(object state, bool timedOut)
        {
            try
            {
                TaskInfo ti = (TaskInfo)state;

                // unregister the WaitHandle when stopped, or once the control is disposed
                if ((!timedOut || this.IsDisposed) && ti.handle != null)
                    ti.handle.Unregister(null);

                // The poll touches the table and grid, so it is posted to the UI thread with
                // BeginInvoke and this thread returns at once; posting to a disposed grid throws
                // and is swallowed below.
                if (timedOut)
                {
                    MethodInvoker invoker = () =>
                    {
                        try
                        {
                            SPK_RC scanpackRC;
                            ScanPackLib.SyncDomainNamesBag syncDomains = default(ScanPackLib.SyncDomainNamesBag);
                            // Capacity passed to the library for the names bag; actual_count
                            // receives how many entries were filled.
                            uint bagSize = 256;
                            uint actual_count = 0;

                            // get the list of available scanners
                            scanpackRC = (SPK_RC)ScanPackLib.spk_get_sync_domain_names(ref syncDomains, bagSize, ref actual_count);
                            // A failed query changes nothing, but the finally block still
                            // re-enables clicks.
                            if (scanpackRC != SPK_RC.SPK_RC_SUCCESS)
                                return;

                            for (int i = 0; i < actual_count; i++)
                            {
                                // Find works because Name is the primary key; null means the name
                                // is new.
                                DataRow theDataRow = Scanners_Table.Rows.Find(syncDomains.sdn[i].name);
                                if (theDataRow == null)
                                {
                                    DataRow newrow = Scanners_Table.NewRow();
                                    newrow["Name"] = syncDomains.sdn[i].name;

                                    // Library status 1 maps to AVAILABLE and 2 to BUSY; any other
                                    // value adds the row with no status text or image.
                                    if (syncDomains.sdn[i].ConnectionStatus == 1)
                                    {
                                        if (!scannersLANStatus.Keys.Contains(syncDomains.sdn[i].name))
                                            scannersLANStatus.Add(syncDomains.sdn[i].name, EvrariaLaserLANConnectionStatus.AVAILABLE);
                                        else
                                            scannersLANStatus[syncDomains.sdn[i].name] = EvrariaLaserLANConnectionStatus.AVAILABLE;

                                        newrow["Status"] = EvrariaLaserLANConnectionStatus.AVAILABLE.ToString().ToLower();
                                        newrow["StatusImage"] = imgAvail;
                                    }
                                    else if (syncDomains.sdn[i].ConnectionStatus == 2)
                                    {
                                        if (!scannersLANStatus.Keys.Contains(syncDomains.sdn[i].name))
                                            scannersLANStatus.Add(syncDomains.sdn[i].name, EvrariaLaserLANConnectionStatus.BUSY);
                                        else
                                            scannersLANStatus[syncDomains.sdn[i].name] = EvrariaLaserLANConnectionStatus.BUSY;

                                        newrow["Status"] = EvrariaLaserLANConnectionStatus.BUSY.ToString().ToLower();
                                        newrow["StatusImage"] = imgBusy;
                                    }

                                    Scanners_Table.Rows.Add(newrow);
                                    // Each edit is committed right away, so the table never holds
                                    // pending row changes.
                                    Scanners_Table.AcceptChanges();
                                }
                                else
                                {
                                    // For a known row every status other than 1 counts as busy,
                                    // unlike the add path above.
                                    string connstat = syncDomains.sdn[i].ConnectionStatus == 1 ? EvrariaLaserLANConnectionStatus.AVAILABLE.ToString().ToLower() : EvrariaLaserLANConnectionStatus.BUSY.ToString().ToLower();
                                    // Check if status has changed
                                    if (theDataRow["Status"].ToString().ToLower() != connstat)
                                    {
                                        theDataRow["Status"] = connstat;
                                        if (connstat == EvrariaLaserLANConnectionStatus.AVAILABLE.ToString().ToLower())
                                        {
                                            scannersLANStatus[syncDomains.sdn[i].name] = EvrariaLaserLANConnectionStatus.AVAILABLE;
                                            theDataRow["StatusImage"] = imgAvail;
                                        }
                                        else if (connstat == EvrariaLaserLANConnectionStatus.BUSY.ToString().ToLower())
                                        {
                                            // Library busy plus READY here means this control
                                            // holds the lock. Example: after a Lock click the
                                            // dictionary says READY and the row says available;
                                            // the next tick reports 2, the text becomes busy, and
                                            // the row gets the ready icon while the dictionary
                                            // stays READY.
                                            if (this.scannersLANStatus[syncDomains.sdn[i].name] == EvrariaLaserLANConnectionStatus.READY)
                                                theDataRow["StatusImage"] = imgReadyToGo;// we are ready to use it
                                            else
                                            {
                                                theDataRow["StatusImage"] = imgBusy;// someone is using it
                                                this.scannersLANStatus[syncDomains.sdn[i].name] = EvrariaLaserLANConnectionStatus.BUSY;
                                            }
                                        }
                                        Scanners_Table.AcceptChanges();
                                    }
                                }
                            }

                            // check if some where unplugged
                            // With zero names returned, every row is marked unavailable.
                            if (actual_count > 0)
                            {
                                // Each row whose name is absent from the returned list is marked
                                // unavailable once; rows already unavailable are left alone.
                                foreach (DataRow dr in Scanners_Table.Rows)
                                {
                                    // The lookup searches the whole sdn array, and a null or empty
                                    // name from it is taken as not found.
                                    string returnedName = syncDomains.sdn.FirstOrDefault(p => p.name == dr["Name"].ToString()).name;
                                    if (string.IsNullOrEmpty(returnedName))
                                    {
                                        // check if the old status is not unavailable
                                        if (dr["Status"].ToString().ToLower() != EvrariaLaserLANConnectionStatus.UNAVAILABLE.ToString().ToLower())
                                        {
                                            dr["Status"] = EvrariaLaserLANConnectionStatus.UNAVAILABLE.ToString().ToLower();
                                            dr["StatusImage"] = imgUnAvail;
                                            Scanners_Table.AcceptChanges();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Here rows are rewritten on every tick, without the old-status
                                // check used above.
                                foreach (DataRow dr in Scanners_Table.Rows)
                                {
                                    dr["Status"] = EvrariaLaserLANConnectionStatus.UNAVAILABLE.ToString().ToLower();
                                    dr["StatusImage"] = imgUnAvail;
                                    Scanners_Table.AcceptChanges();
                                }
                            }
                        }
                        catch (ObjectDisposedException) { }
                        catch (Exception) { }
                        finally
                        {
                            // Clicks become possible again only here, after a poll tick has run on
                            // the UI thread, whether it succeeded, returned early or threw.
                            this.allowUserToClickButtons = true;
                        }
                    };
                    this.dgvScanners.BeginInvoke(invoker);
                }
            }
            catch (ObjectDisposedException) { }
            catch { }
        }

        /// <summary>
        /// Looks the scanner up by name, then unlocks and closes it, returning the first failing
        /// code. The name must already be a key in scannersLANStatus, which the poll or a lock
        /// click adds; a scanner not recorded as READY is neither unlocked nor closed.
        /// </summary>
        private SPK_RC DisconnectAndCloseSyncDomain(string _name)
        {
            uint tmp_handle = 0; 
            SPK_RC scanpackRC = 0;

            // get scanner handle
            scanpackRC = (SPK_RC)ScanPackLib.spk_get_sync_domain(_name, ref tmp_handle);
            if (scanpackRC != SPK_RC.SPK_RC_SUCCESS)
                return scanpackRC;

            //check current status if ready to unlock 
            if (scannersLANStatus[_name] == EvrariaLaserLANConnectionStatus.READY)
            {
                // unlock the selected Laser
                scanpackRC = (SPK_RC)ScanPackLib.spk_unlock_sync_domain(tmp_handle);
                if (scanpackRC != SPK_RC.SPK_RC_SUCCESS)
                    return scanpackRC;

                // close
                scanpackRC = (SPK_RC)ScanPackLib.spk_close_sync_domain(tmp_handle);
                if (scanpackRC != SPK_RC.SPK_RC_SUCCESS)
                    return scanpackRC;

                // unlocked and closed
                return SPK_RC.SPK_RC_SUCCESS;
            }
            // laser not locked by this app
            return (SPK_RC)9;

        }

        /// <summary>
        /// Looks the scanner up by name and locks it, returning the first failing library code, or
        /// SPK_RC_FAIL if a call throws. The handle is written in finally, so the caller receives
        /// it on every path; it stays zero unless the lookup wrote one.
        /// </summary>
        private SPK_RC GetSyncDomainAndConnect(string host_name, out uint _handle)
        {
            uint tmp_handle = 0;
            try
            {
                SPK_RC scanpackRC = 0;

                // get laser sync domain handle by the host name
                scanpackRC = (SPK_RC)ScanPackLib.spk_get_sync_domain(host_name, ref tmp_handle);
                if (scanpackRC != SPK_RC.SPK_RC_SUCCESS)
                    return scanpackRC;

                // lock selected laser
                scanpackRC = (SPK_RC)ScanPackLib.spk_lock_sync_domain(tmp_handle);
                if (scanpackRC != SPK_RC.SPK_RC_SUCCESS)
                    return scanpackRC;

                // connected to scanpack
                return SPK_RC.SPK_RC_SUCCESS;
            }
            catch (Exception)
            {
                return SPK_RC.SPK_RC_FAIL;
            }
            finally
            {
                _handle = tmp_handle;
            }
        }

        /// <summary>
        /// reads the specified embedded image resource into a memorystream and returns 
        /// its bytes
        /// </summary>
        protected virtual byte[] ImageToByteArray(string key, ImageFormat _format)
        {
            try
            {
                // Icon resources go through the Icon class and its own Save; all other formats are
                // decoded as an Image and re-encoded in the requested format.
                if (_format.Equals(ImageFormat.Icon))
                {
                    using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(this.GetEmbeddedResourcePath() + key))
                    using (Icon ico = new Icon(resource))
                    using (MemoryStream MS = new MemoryStream())
                    {
                        // Aqui convierto la imagen a formato de bytes y la guardo en el MemoryStream
                        ico.Save(MS);
                        return MS.ToArray();
                    }
                }
                else
                {
                    using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(this.GetEmbeddedResourcePath() + key))
                    using (Image img = Image.FromStream(resource))
                    using (MemoryStream MS = new MemoryStream())
                    {
                        // Aqui convierto la imagen a formato de bytes y la guardo en el MemoryStream
                        img.Save(MS, _format);
                        return MS.ToArray();
                    }
                }
            }
            catch
            {
                // Any failure, a missing resource stream included, yields null, which OnLoad
                // stores as it is.
                return null;
            }

        }

        /// <summary>
        /// Name is the primary key, so Rows.Find can look rows up by it and a second row with the
        /// same name is rejected; the default view sorts by name for the grid.
        /// </summary>
        protected virtual DataTable CreateScannersTable()
        {
            try
            {
                DataTable devicesTable = new DataTable();

                // name
                devicesTable.Columns.Add("Name", typeof(string));
                // status and status image
                devicesTable.Columns.Add("Status", typeof(string));
                devicesTable.Columns.Add("StatusImage", typeof(byte[]));

                // apply default sorting
                devicesTable.DefaultView.Sort = "Name ASC";

                // assign primary keys
                devicesTable.PrimaryKey = new DataColumn[] { devicesTable.Columns["Name"] };

                return devicesTable;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Raises the event only when a handler is attached; the two raisers below follow the same
        /// pattern.
        /// </summary>
        protected virtual void OnEvrariaScannerLocked(EvrariaScannerLockedEventArgs e)
        {
            if (EvrariaScannerLocked != null)
                EvrariaScannerLocked(this, e);
        }
        protected virtual void OnEvrariaScannerUnLocked(EvrariaScannerUnLockedEventArgs e)
        {
            if (EvrariaScannerUnLocked != null)
                EvrariaScannerUnLocked(this, e);
        }
        protected virtual void OnScanPackError(EvrariaScannerScanPackErrorEventArgs e)
        {
            if (ScanPackError != null)
                ScanPackError(this, e);
        }

        /// <summary>
        /// Formats a library code into a message: the fixed text followed by the code as SPK_RC
        /// formats it.
        /// </summary>
        private string ScanPackFailedMessage(SPK_RC rc)
        {
            return String.Format("ScanPack failed with error code: {0}", rc);
        }
        #endregion private methods

        #region public methods
        /// <summary>
        /// Prefix of the manifest resource names; each image key is appended to it, for example
        /// BelneDex.Resources.Lock.png.
        /// </summary>
        public string GetEmbeddedResourcePath()
        {
            return "BelneDex.Resources.";
        }
        #endregion
    }

    #region Supporting classes 
    /// <summary>
    /// Payload of the Locked event: the scanner name, the handle from the lock path and the info
    /// read from the library right after locking.
    /// </summary>
    public class EvrariaScannerLockedEventArgs : EventArgs
    {
        public string ScannerName { get; set; }
        public uint SyncDomainHandle { get; set; }
        public ScanPackLib.SyncDomainInformation ScannerInfo { get; set; }

        public EvrariaScannerLockedEventArgs(string _name, uint _handle, ScanPackLib.SyncDomainInformation _scannerInfo)
        {
            ScannerName = _name;
            SyncDomainHandle = _handle;
            ScannerInfo = _scannerInfo;
        }
    }

    public class EvrariaScannerUnLockedEventArgs : EventArgs
    {
        public string ScannerName { get; set; }
        public EvrariaScannerUnLockedEventArgs(string _name)
        {
            ScannerName = _name;
        }
    }

    /// <summary>
    /// Payload for a failed library call; ScanPackError holds the raw SPK_RC value as an unsigned
    /// number.
    /// </summary>
    public class EvrariaScannerScanPackErrorEventArgs : EventArgs
    {
        public string ScannerName { get; set; }
        public uint ScanPackError { get; set; }
        public EvrariaScannerScanPackErrorEventArgs(string _name, uint _spkErr)
        {
            ScannerName = _name;
            ScanPackError = _spkErr;
        }
    }

    public enum DiscoverMsgType
    {
        Info,
        Warning,
        Fatal
    }

    /// <summary>
    /// laser connection status with respect to the Scanpack library
    /// </summary>
    public enum EvrariaLaserLANConnectionStatus
    {
        /// <summary>
        /// Set by the poll when a known name is missing from the library's list, or when the list
        /// is empty.
        /// </summary>
        UNAVAILABLE,
        /// <summary>
        /// Library status 1, or the state after a successful unlock.
        /// </summary>
        AVAILABLE,
        /// <summary>
        /// Library status 2 while this control does not hold the lock.
        /// </summary>
        BUSY,
        /// <summary>
        /// Assigned only after this control locks the scanner; the poll never sets it.
        /// </summary>
        READY
    }

    #endregion
}
