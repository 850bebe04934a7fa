/*
 * Keeps the app in the notification area. A hidden form owns a tray icon whose menu opens the web
 * app, restarts services, opens the logs folder, shows an about box or exits. It uses the
 * ServiceManager passed in by its caller, reading that object's current ports for URLs and the
 * about box and calling its stop and start methods. A user close only hides the form, while a
 * confirmed Exit sets a flag, stops the services and ends the message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace AldaVo
{
    public class TrayForm : Form
    {
        private NotifyIcon _trayIcon;
        private ServiceManager _serviceManager;
        /// <summary>
        /// Lets OnFormClosing tell a confirmed Exit apart from a user trying to close the window.
        /// </summary>
        private bool _exitRequested = false;

        public TrayForm(ServiceManager serviceManager)
        {
            _serviceManager = serviceManager;
            // These settings, together with the SetVisibleCore override, keep the window from ever
            // appearing.
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Visible = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Size = new Size(1, 1);

            _trayIcon = new NotifyIcon
            {
                Text = "Brisadex POS",
                Visible = true
            };

            // Falls back to the stock application icon when the icon file is missing or cannot be
            // loaded.
            try
            {
                var iconPath = Path.Combine(AppPaths.InstallDir, "brisadex.ico");
                if (File.Exists(iconPath))
                    _trayIcon.Icon = new Icon(iconPath);
                else
                    _trayIcon.Icon = SystemIcons.Application;
            }
            catch { _trayIcon.Icon = SystemIcons.Application; }

            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("Open Brisadex", null, OnOpenClick);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("Restart Services", null, OnRestartClick);
            contextMenu.Items.Add("View Logs", null, OnLogsClick);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("About", null, OnAboutClick);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("Exit", null, OnExitClick);

            _trayIcon.ContextMenuStrip = contextMenu;
            // Double-clicking the icon does the same as the Open menu item.
            _trayIcon.DoubleClick += OnOpenClick;

            _trayIcon.BalloonTipTitle = "Brisadex POS";
            _trayIcon.BalloonTipText = "Brisadex POS is running. Right-click the tray icon for options.";
            _trayIcon.ShowBalloonTip(3000);
        }

        private void OnOpenClick(object sender, EventArgs e)
        {
            var url = $"http://127.0.0.1:{_serviceManager.ApachePort}/login.php";
            var setupFlag = Path.Combine(AppPaths.DataDir, "setup_complete.flag");
            if (!File.Exists(setupFlag))
                url = $"http://127.0.0.1:{_serviceManager.ApachePort}/install/setup.php";

            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = url, UseShellExecute = true });
        }

        /// <summary>
        /// Runs on the UI thread, so the tray does not respond during the stop, the 2-second pause
        /// and the start waits of up to 30 and 15 seconds.
        /// </summary>
        private void OnRestartClick(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "Restart Brisadex services?\nThis will briefly disconnect all active sessions.",
                "Restart Services",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                _trayIcon.BalloonTipText = "Restarting services...";
                _trayIcon.ShowBalloonTip(2000);
                _serviceManager.StopAll();
                System.Threading.Thread.Sleep(2000);
                // Both servers pick their ports again here, so the URLs and the about box then use
                // whatever new ports were chosen.
                _serviceManager.StartMariaDB();
                _serviceManager.StartApache();
                _trayIcon.BalloonTipText = "Services restarted successfully.";
                _trayIcon.ShowBalloonTip(2000);
            }
        }

        private void OnLogsClick(object sender, EventArgs e)
        {
            if (Directory.Exists(AppPaths.LogsDir))
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = AppPaths.LogsDir, UseShellExecute = true });
        }

        /// <summary>
        /// Shows the license_key and expires_at fields read from the license file as dynamic JSON;
        /// if the file is missing or cannot be read or parsed, the text stays "Not activated".
        /// </summary>
        private void OnAboutClick(object sender, EventArgs e)
        {
            var licenseInfo = "Not activated";
            if (File.Exists(AppPaths.LicenseFile))
            {
                try
                {
                    var data = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(AppPaths.LicenseFile));
                    licenseInfo = $"Key: {data.license_key}\nExpires: {data.expires_at}";
                }
                catch { }
            }
            MessageBox.Show(
                $"Brisadex POS Desktop Edition\n" +
                $"Version 1.0.0\n\n" +
                $"Web Server: Port {_serviceManager.ApachePort}\n" +
                $"Database: Port {_serviceManager.MariaDbPort}\n\n" +
                $"License:\n{licenseInfo}\n\n" +
                $"Install Dir: {AppPaths.InstallDir}",
                "About Brisadex POS",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "Are you sure you want to exit Brisadex POS?\nThis will stop all services.",
                "Exit Brisadex",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                _exitRequested = true;
                ShutdownAndExit();
            }
        }

        /// <summary>
        /// Hides the icon first so it disappears at once. Errors from StopAll are written straight
        /// to launcher.log, and the icon is disposed before Application.Exit ends the message loop.
        /// </summary>
        private void ShutdownAndExit()
        {
            _trayIcon.Visible = false;
            try
            {
                _serviceManager.StopAll();
            }
            catch (Exception ex)
            {
                var logFile = Path.Combine(AppPaths.LogsDir, "launcher.log");
                File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Shutdown error: {ex.Message}\n");
            }
            _trayIcon.Dispose();
            Application.Exit();
        }

        /// <summary>
        /// A user close is cancelled and the form just hidden unless Exit was confirmed; other
        /// close reasons, such as Windows shutting down, go through normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_exitRequested && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                base.OnFormClosing(e);
            }
        }

        /// <summary>
        /// Passes false whatever value is requested, so Show or Visible = true never makes the form
        /// appear.
        /// </summary>
        protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);
    }
}
