/*
 * One executable serves as either a Windows service or a Windows Forms control panel, choosing by
 * a --service argument. The panel polls the installed service every two seconds and can install,
 * start, stop, restart or remove it. It shells out to sc.exe to create or delete the service.
 * StartHttpServer blocks its caller on incoming requests until StopHttpServer closes the shared
 * listener field. Each request reads or writes an in-memory dictionary keyed by the path after
 * /sync/, and both modes append to one log file under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace KdsSyncServer
{
    /// <summary>
    /// Starts the control panel, or with --service the Windows service itself, and holds what both
    /// share: the log, the service's installation and the sync server on port 8088.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The name comes from the service class itself, so the sc.exe create and delete commands
        /// and the lookup in GetInstalledService all use the same name that class carries.
        /// </summary>
        private static readonly string ServiceName = new KdsSyncWindowsService().ServiceName;

        // The latest JSON posted under each key. It lives only as long as the process that serves it.
        private static readonly ConcurrentDictionary<string, string> syncValues = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Holds the running HttpListener so StopHttpServer, called from another thread, can close
        /// it. Setting it to null marks a deliberate stop that StartHttpServer should not log.
        /// </summary>
        private static HttpListener listener;
        /// <summary>
        /// Serializes appends from the pool threads that handle requests, so two requests cannot
        /// write to the log file at the same moment.
        /// </summary>
        private static readonly object logLock = new object();

        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment for the panel and its
        /// message boxes.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Environment.UserInteractive cannot tell the two apart: Mono always reports false.
            if (args.Contains("--service"))
            {
                // Blocks until the service control manager stops the service.
                ServiceBase.Run(new KdsSyncWindowsService());
            }
            else
            {
                Application.EnableVisualStyles();
                // Blocks until the panel closes, after which Main returns and the process exits.
                Application.Run(new ServiceManagerForm());
            }
        }

        /// <summary>
        /// Appends a timestamped line to KdsSyncServer.log beside the executable. A service has no
        /// console, and its working folder is not its own.
        /// </summary>
        public static void Log(string message)
        {
            // Built from the assembly's folder on each call rather than the current directory, so
            // panel and service write the same file.
            string path = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "KdsSyncServer.log");
            lock (logLock)
            {
                // Uses local time on a 24-hour clock. An IO error while appending is thrown to the
                // caller.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Lists the IPv4 addresses of every adapter that is up and not loopback, one per line, for
        /// the panel to show to whoever sets up a display.
        /// </summary>
        public static string GetLocalIpDisplay()
        {
            StringBuilder addresses = new StringBuilder();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback is skipped because a display on another machine cannot reach 127.0.0.1.
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only InterNetwork (IPv4) addresses are listed. IPv6 addresses are left out.
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        addresses.AppendLine(address.Address.ToString());
                    }
                }
            }
            // TrimEnd drops the newline AppendLine adds after the last address, so two addresses
            // give two lines with no blank line below. With no usable adapter the builder is empty
            // and the message is returned instead.
            return addresses.Length > 0 ? addresses.ToString().TrimEnd() : "No network connection found.";
        }

        /// <summary>
        /// The installed NexusKdsSyncServer service, or null when it is not installed.
        /// </summary>
        public static ServiceController GetInstalledService()
        {
            // Enumerates every service and matches the name exactly and case-sensitively. The
            // caller owns the returned controller and disposes it.
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceName);
        }

        public static void InstallAndStartService()
        {
            // The escaped quotes wrap the executable path inside binPath, so a path containing
            // spaces stays one argument, and --service follows it so Main starts in service mode.
            // start= auto registers automatic startup. If sc.exe exits nonzero, for example
            // without administrator rights, RunSc throws before anything is started.
            RunSc("create " + ServiceName + " binPath= \"\\\"" + typeof(Program).Assembly.Location + "\\\" --service\" start= auto DisplayName= \"Nexus KDS Local Sync Server\"");
            using (ServiceController sc = GetInstalledService())
            {
                sc.Start();
                // WaitForStatus throws a timeout exception if Running is not reached within five
                // seconds. The panel's toggle handler catches it and shows the message.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// The panel calls this without a catch, so a failure is shown here.
        /// </summary>
        public static void UninstallWindowsService()
        {
            try
            {
                // Only a Running service is stopped first. If the service is not installed, sc
                // delete fails and RunSc's exception is shown in the message box below.
                using (ServiceController sc = GetInstalledService())
                {
                    if (sc != null && sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                    }
                }
                RunSc("delete " + ServiceName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Uninstall failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs sc.exe and throws with its own output when it fails, so the caller can show why.
        /// </summary>
        private static void RunSc(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("sc.exe", arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // Both streams are redirected so sc.exe's own text can become the exception message.
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process sc = Process.Start(info))
            {
                // Both streams are read to the end before waiting, so the process has finished
                // writing by the time ExitCode is read.
                string output = sc.StandardOutput.ReadToEnd() + sc.StandardError.ReadToEnd();
                sc.WaitForExit();
                if (sc.ExitCode != 0)
                {
                    // sc.exe's output, trimmed, becomes the message the caller shows. A zero exit
                    // code returns silently.
                    throw new InvalidOperationException(output.Trim());
                }
            }
        }

        /// <summary>
        /// Serves the sync API on port 8088 until StopHttpServer is called, then returns. Each
        /// request runs on the thread pool, so one slow display does not hold up the others.
        /// </summary>
        public static void StartHttpServer(bool listenOnAllInterfaces, bool logRequests)
        {
            // Kept in a local as well as the field so the catch can tell whether this listener was
            // stopped on purpose or failed.
            HttpListener server = new HttpListener();
            // Published before Start, so StopHttpServer can close it even while Start or the first
            // GetContext is still pending.
            listener = server;
            try
            {
                // The displays connect over the network, to the addresses that the panel lists.
                server.Prefixes.Add(listenOnAllInterfaces ? "http://+:8088/" : "http://localhost:8088/");
                // Listening on + usually needs administrator rights or a URL reservation. Without
                // them Start throws HttpListenerException, which the catch below logs.
                server.Start();
                Log("[HTTP] Listening on port 8088");
                // The loop has no exit condition. It ends only when GetContext or Start throws,
                // normally because StopHttpServer closed the listener.
                while (true)
                {
                    // Blocks until a request arrives. Because context is declared inside the loop,
                    // each queued work item captures its own request.
                    HttpListenerContext context = server.GetContext();
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        // An exception on a pool thread would end the whole service.
                        try
                        {
                            HandleSyncRequest(context, logRequests);
                        }
                        catch (Exception ex)
                        {
                            Log("[HTTP] Request failed: " + ex.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // StopHttpServer clears listener before it ends GetContext with an exception.
                // Anything else is logged, since a service thread has no one else to tell.
                if (listener == server)
                {
                    Log("[HTTP] Server failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The field is taken and cleared before Close, so StartHttpServer's catch no longer
        /// matches it and logs nothing. A second call finds null and does nothing.
        /// </summary>
        public static void StopHttpServer()
        {
            HttpListener server = listener;
            listener = null;
            if (server != null)
            {
                // Closing the listener makes the blocked GetContext throw, which ends
                // StartHttpServer's loop and lets it return.
                server.Close();
            }
        }

        /// <summary>
        /// POST /sync/&lt;key&gt; stores a JSON body as the key's latest value, GET /sync/&lt;key&gt;
        /// answers it.
        /// </summary>
        private static void HandleSyncRequest(HttpListenerContext context, bool logRequests)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            if (logRequests)
            {
                Log("[HTTP] " + request.HttpMethod + " " + path);
            }

            // These defaults stay in place for any path outside /sync/, an empty key, a method
            // other than POST or GET, or a GET for a key never posted.
            int status = 404;
            string body = "{\"error\":\"Not found\"}";
            // The key is everything after the prefix, slashes included. For example,
            // /sync/kitchen/1 gives "kitchen/1", and /sync/ alone gives an empty key and a 404.
            string key = path.StartsWith("/sync/") ? path.Substring("/sync/".Length) : "";
            string stored;
            // Method names are compared case-sensitively, so only the exact uppercase POST and GET
            // match.
            if (key.Length > 0 && request.HttpMethod == "POST")
            {
                // The body is decoded as UTF-8 whatever charset the request declares.
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                // DeserializeObject takes an empty body for null without complaint.
                bool isJson = body.Trim().Length > 0;
                try
                {
                    // The parsed result is discarded. Parsing serves only as a check, and the raw
                    // text is what gets stored.
                    new JavaScriptSerializer().DeserializeObject(body);
                }
                catch (ArgumentException)
                {
                    // Malformed JSON surfaces as ArgumentException. Any other exception type
                    // leaves this method and is logged by the catch around it in StartHttpServer.
                    isJson = false;
                }
                if (isJson)
                {
                    // The last write wins. The body is kept verbatim, whitespace included, so POST
                    // {"a": 1} followed by GET returns exactly {"a": 1}.
                    syncValues[key] = body;
                    status = 200;
                    body = "{\"ok\":true}";
                }
                else
                {
                    status = 400;
                    body = "{\"error\":\"Body is not JSON\"}";
                }
            }
            else if (key.Length > 0 && request.HttpMethod == "GET" && syncValues.TryGetValue(key, out stored))
            {
                status = 200;
                // The stored text goes back unchanged, so the GET answer is the posted body rather
                // than a re-serialized copy.
                body = stored;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            // The length is set from the encoded byte count, not the character count. For example,
            // "é" is one character but two UTF-8 bytes.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Close sends the response and frees the context. It is reached on every path through
            // this method that does not throw.
            context.Response.Close();
        }
    }

    /// <summary>
    /// Builds a fixed-size panel by hand with absolute positions, then keeps the status line and
    /// buttons in step with the installed service through a timer.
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
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so UpdateUiState can set the controls
        /// directly without marshalling.
        /// </summary>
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

            // If the icon cannot be read from the executable, the form keeps its default icon.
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
            lblHeaderSubtitle.Text = "Background Windows Service for KDS & CDS Displays (Port 8088)";
            // Without this the Label takes & as a mnemonic prefix and shows "KDS _CDS".
            lblHeaderSubtitle.UseMnemonic = false;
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

            Label separator = new Label();
            separator.BorderStyle = BorderStyle.Fixed3D;
            separator.Location = new Point(16, 92);
            separator.Size = new Size(420, 2);
            pnlCard.Controls.Add(separator);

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
            // The address list is read once here. The timer refreshes only the service status, so
            // a network change shows after the panel is reopened.
            lblIpList.Text = Program.GetLocalIpDisplay();
            pnlCard.Controls.Add(lblIpList);

            // Buttons
            btnToggle = new Button();
            btnToggle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            btnToggle.Size = new Size(115, 36);
            btnToggle.Location = new Point(24, 290);
            btnToggle.Cursor = Cursors.Hand;
            // "Install & Start" would lose its & to a mnemonic, as the subtitle did.
            btnToggle.UseMnemonic = false;
            // The handler reads the service state at click time, so the button acts on the current
            // state rather than on whatever its label shows.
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
            // Closing the form ends Application.Run in Main and with it the panel process. The
            // service keeps running on its own.
            btnClose.Click += delegate { this.Close(); };
            this.Controls.Add(btnClose);

            // Called before the timer starts, so the first view shows the real state instead of
            // waiting two seconds.
            UpdateUiState();

            // Timer for Live Updating Status
            refreshTimer = new System.Windows.Forms.Timer();
            // The interval is in milliseconds, so the status refreshes every two seconds.
            refreshTimer.Interval = 2000;
            refreshTimer.Tick += delegate { UpdateUiState(); };
            refreshTimer.Start();
        }

        private void UpdateUiState()
        {
            // Any error here leaves the controls as they were until the next tick.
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
                        // Refresh re-reads the status before it is tested, so the label reflects
                        // the state at this tick.
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            lblStatusText.Text = "● Service Status: RUNNING (Port 8088)";
                            lblStatusText.ForeColor = Color.FromArgb(22, 163, 74);
                            btnToggle.Text = "Stop Service";
                            btnToggle.BackColor = Color.FromArgb(239, 68, 68);
                            btnToggle.ForeColor = Color.White;
                            btnRestart.Enabled = true;
                            btnUninstall.Enabled = true;
                        }
                        else
                        {
                            // Every status other than Running, including the start and stop
                            // pending states, is shown as STOPPED, with Restart disabled and
                            // Uninstall still allowed.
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

        private void OnToggleClick(object sender, EventArgs e)
        {
            // The handler runs on the UI thread, so each wait can freeze the panel for up to five
            // seconds. Disabling the button stops a second click from being queued meanwhile.
            btnToggle.Enabled = false;
            try
            {
                using (ServiceController sc = Program.GetInstalledService())
                {
                    if (sc == null)
                    {
                        // Install-and-start throws on failure, and the catch below shows the
                        // reason.
                        Program.InstallAndStartService();
                    }
                    else
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            sc.Stop();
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
                // Runs after success or failure alike, so the button always comes back and the
                // labels show whatever state was actually reached.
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
                        // A service that is not Running is started without a stop request first.
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                        }
                        // Start runs whether or not a stop just happened, so Restart on a stopped
                        // service simply starts it.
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
                // UpdateUiState, called next, disables the button again unless the service ended
                // up Running.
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

            if (res == DialogResult.Yes)
            {
                // UninstallWindowsService shows its own error message, so this handler needs no
                // catch of its own.
                Program.UninstallWindowsService();
                UpdateUiState();
            }
        }

        /// <summary>
        /// The timer is stopped and disposed as the form closes, so no further tick runs against
        /// controls that are going away.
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
