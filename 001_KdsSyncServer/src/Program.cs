using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace KdsSyncServer
{
    /// <summary>
    /// Control panel for the NexusKdsSyncServer Windows service. It polls the service every two
    /// seconds and shows one of three states: not installed, running, or anything else as stopped.
    /// </summary>
    public class ServiceManagerForm : Form
    {
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        private Panel pnlCard;
        private Label lblStatusText;
        private Label lblServiceInfo;
        private Label lblIpTitle;
        private Label lblIpList;
        private Button btnToggle;
        private Button btnRestart;
        private Button btnUninstall;
        private Button btnClose;
        private System.Windows.Forms.Timer refreshTimer;

        public ServiceManagerForm()
        {
            this.Text = "Nexus KDS Local Sync Server";
            this.Size = new Size(520, 390);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);

            // ExtractAssociatedIcon can throw, for example on an unreadable executable path. A
            // failure keeps the default form icon instead of stopping the form from opening.
            try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Header Title
            lblHeaderTitle = new Label();
            lblHeaderTitle.Text = "Nexus KDS Local Sync Server";
            lblHeaderTitle.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            lblHeaderTitle.ForeColor = Color.FromArgb(15, 23, 42);
            lblHeaderTitle.Location = new Point(24, 18);
            lblHeaderTitle.Size = new Size(460, 32);
            this.Controls.Add(lblHeaderTitle);

            lblHeaderSubtitle = new Label();
            // The port 8088 is written here and again in the running status text. Both must change
            // together.
            lblHeaderSubtitle.Text = "Background Windows Service for KDS & CDS Displays (Port " + 8088 + ")";
            lblHeaderSubtitle.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            lblHeaderSubtitle.ForeColor = Color.FromArgb(100, 116, 139);
            lblHeaderSubtitle.Location = new Point(25, 48);
            lblHeaderSubtitle.Size = new Size(460, 22);
            this.Controls.Add(lblHeaderSubtitle);

            // Panel Card
            pnlCard = new Panel();
            pnlCard.Location = new Point(24, 78);
            pnlCard.Size = new Size(456, 195);
            pnlCard.BackColor = Color.White;
            pnlCard.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(pnlCard);

            lblStatusText = new Label();
            lblStatusText.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblStatusText.Location = new Point(16, 14);
            lblStatusText.Size = new Size(420, 26);
            pnlCard.Controls.Add(lblStatusText);

            lblServiceInfo = new Label();
            lblServiceInfo.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            lblServiceInfo.ForeColor = Color.FromArgb(71, 85, 105);
            lblServiceInfo.Location = new Point(16, 44);
            lblServiceInfo.Size = new Size(420, 42);
            lblServiceInfo.Text = "Service Name: NexusKdsSyncServer\n" +
                                 "Automatic startup: Enabled on system boot / restart";
            pnlCard.Controls.Add(lblServiceInfo);

            Label sp = new Label();
            sp.BorderStyle = BorderStyle.Fixed3D;
            sp.Location = new Point(16, 92);
            sp.Size = new Size(420, 2);
            pnlCard.Controls.Add(sp);

            lblIpTitle = new Label();
            lblIpTitle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            lblIpTitle.ForeColor = Color.FromArgb(30, 41, 59);
            lblIpTitle.Location = new Point(16, 102);
            lblIpTitle.Size = new Size(420, 22);
            lblIpTitle.Text = "Local IP Address for KDS Connection:";
            pnlCard.Controls.Add(lblIpTitle);

            lblIpList = new Label();
            lblIpList.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            lblIpList.ForeColor = Color.FromArgb(37, 99, 235);
            lblIpList.Location = new Point(16, 126);
            lblIpList.Size = new Size(420, 56);
            // The address list is read once, at construction. The timer does not refresh it, so
            // network changes appear only after reopening the form.
            lblIpList.Text = Program.GetLocalIpDisplay();
            pnlCard.Controls.Add(lblIpList);

            // Buttons
            btnToggle = new Button();
            btnToggle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            btnToggle.Size = new Size(115, 36);
            btnToggle.Location = new Point(24, 290);
            btnToggle.Cursor = Cursors.Hand;
            btnToggle.Click += new EventHandler(OnToggleClick);
            this.Controls.Add(btnToggle);

            btnRestart = new Button();
            btnRestart.Text = "Restart";
            btnRestart.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            btnRestart.Size = new Size(95, 36);
            btnRestart.Location = new Point(147, 290);
            btnRestart.Cursor = Cursors.Hand;
            btnRestart.Click += new EventHandler(OnRestartClick);
            this.Controls.Add(btnRestart);

            btnUninstall = new Button();
            btnUninstall.Text = "Uninstall";
            btnUninstall.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            btnUninstall.Size = new Size(95, 36);
            btnUninstall.Location = new Point(250, 290);
            btnUninstall.Cursor = Cursors.Hand;
            btnUninstall.Click += new EventHandler(OnUninstallClick);
            this.Controls.Add(btnUninstall);

            btnClose = new Button();
            btnClose.Text = "Close";
            btnClose.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            btnClose.Size = new Size(95, 36);
            btnClose.Location = new Point(385, 290);
            btnClose.Cursor = Cursors.Hand;
            btnClose.Click += delegate { this.Close(); };
            this.Controls.Add(btnClose);

            // btnToggle has no text until this first call, so it must run before the form is
            // shown.
            UpdateUiState();

            // Timer for Live Updating Status
            refreshTimer = new System.Windows.Forms.Timer();
            // A Windows Forms timer ticks on the UI thread, so UpdateUiState can touch controls
            // directly. 2000 ms means a change made outside this form appears within about two
            // seconds.
            refreshTimer.Interval = 2000;
            refreshTimer.Tick += delegate { UpdateUiState(); };
            refreshTimer.Start();
        }

        /// <summary>
        /// Any exception here is swallowed, so labels and buttons keep their previous state until a
        /// later tick succeeds.
        /// </summary>
        private void UpdateUiState()
        {
            try
            {
                using (ServiceController sc = Program.GetInstalledService())
                {
                    if (sc == null)
                    {
                        lblStatusText.Text = "● Service: NOT INSTALLED";
                        lblStatusText.ForeColor = Color.FromArgb(220, 38, 38);
                        btnToggle.Text = "Install & Start";
                        btnToggle.BackColor = Color.FromArgb(37, 99, 235);
                        btnToggle.ForeColor = Color.White;
                        btnRestart.Enabled = false;
                        btnUninstall.Enabled = false;
                    }
                    else
                    {
                        // ServiceController caches Status, so without Refresh each tick would keep
                        // showing the first value read.
                        sc.Refresh();
                        // Pending and paused states fall into the stopped branch. That branch
                        // disables Restart and offers Start.
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            lblStatusText.Text = "● Service Status: RUNNING (Port " + 8088 + ")";
                            lblStatusText.ForeColor = Color.FromArgb(22, 163, 74);
                            btnToggle.Text = "Stop Service";
                            btnToggle.BackColor = Color.FromArgb(239, 68, 68);
                            btnToggle.ForeColor = Color.White;
                            btnRestart.Enabled = true;
                            btnUninstall.Enabled = true;
                        }
                        else
                        {
                            lblStatusText.Text = "● Service Status: STOPPED";
                            lblStatusText.ForeColor = Color.FromArgb(234, 88, 12);
                            btnToggle.Text = "Start Service";
                            btnToggle.BackColor = Color.FromArgb(22, 163, 74);
                            btnToggle.ForeColor = Color.White;
                            btnRestart.Enabled = false;
                            btnUninstall.Enabled = true;
                        }
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// If the service is missing, this installs it. Otherwise it stops a running service or
        /// starts a non-running one. Waits run on the UI thread, so the window is unresponsive for
        /// up to 5 seconds.
        /// </summary>
        private void OnToggleClick(object sender, EventArgs e)
        {
            btnToggle.Enabled = false;
            try
            {
                using (ServiceController sc = Program.GetInstalledService())
                {
                    if (sc == null)
                    {
                        Program.InstallAndStartService();
                    }
                    else
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            sc.Stop();
                            // WaitForStatus throws a timeout exception after 5 seconds. It is
                            // caught below and shown to the user, while the service may still
                            // reach the state later.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                        }
                        else
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Operation failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This is re-enabled even after a failure. UpdateUiState then sets the label and
                // colours from the actual state instead of waiting for the next tick.
                btnToggle.Enabled = true;
                UpdateUiState();
            }
        }

        private void OnRestartClick(object sender, EventArgs e)
        {
            btnRestart.Enabled = false;
            try
            {
                using (ServiceController sc = Program.GetInstalledService())
                {
                    if (sc != null)
                    {
                        // A service that is not running is only started. If sc is null, nothing
                        // happens, which matches Restart being disabled in the not-installed
                        // state.
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                        }
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Restart failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This is enabled unconditionally, but the UpdateUiState call after it disables
                // Restart again unless the service is running. Keep this order.
                btnRestart.Enabled = true;
                UpdateUiState();
            }
        }

        private void OnUninstallClick(object sender, EventArgs e)
        {
            DialogResult res = MessageBox.Show(
                "Are you sure you want to stop and uninstall Nexus KDS Local Sync Server from Windows Services?",
                "Confirm Uninstall",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Only an explicit Yes uninstalls. No, or closing the dialog, leaves the service
            // untouched.
            if (res == DialogResult.Yes)
            {
                Program.UninstallWindowsService();
                UpdateUiState();
            }
        }

        /// <summary>
        /// Stop the timer so no Tick calls UpdateUiState against controls being disposed with the
        /// form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (refreshTimer != null)
            {
                refreshTimer.Stop();
                refreshTimer.Dispose();
            }
            base.OnFormClosed(e);
        }
    }
}
