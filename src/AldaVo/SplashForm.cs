/*
 * Shows a borderless, always-on-top startup window with a title, a marquee progress bar and a
 * status line, which callers change through UpdateStatus while startup work runs. The window is
 * clipped to a rounded rectangle, and a light grey outline is drawn on each repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AldaVo
{
    public class SplashForm : Form
    {
        private Label _statusLabel;
        private ProgressBar _progressBar;

        public SplashForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            // These dimensions must match the 420x260 passed to CreateRoundedRegion below and the
            // 420-pixel label widths.
            this.Size = new Size(420, 260);
            this.BackColor = Color.White;
            this.ShowInTaskbar = false;
            this.TopMost = true;

            var titleLabel = new Label
            {
                Text = "Brisadex POS",
                Font = new Font("Segoe UI", 28, FontStyle.Bold),
                ForeColor = Color.FromArgb(1, 49, 78),
                AutoSize = false,
                Size = new Size(420, 55),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 40)
            };

            var subtitleLabel = new Label
            {
                Text = "Desktop Edition",
                Font = new Font("Segoe UI", 12),
                ForeColor = Color.FromArgb(26, 172, 178),
                AutoSize = false,
                Size = new Size(420, 25),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 95)
            };

            // The only control whose text changes after construction, through UpdateStatus.
            _statusLabel = new Label
            {
                Text = "Starting...",
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(100, 100, 100),
                AutoSize = false,
                Size = new Size(380, 25),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(20, 160)
            };

            // Marquee style animates continuously, so no progress value is ever set.
            _progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Size = new Size(340, 6),
                Location = new Point(40, 195)
            };

            var versionLabel = new Label
            {
                Text = "v1.0.0",
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.FromArgb(180, 180, 180),
                AutoSize = false,
                Size = new Size(420, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 230)
            };

            this.Controls.AddRange(new Control[] { titleLabel, subtitleLabel, _statusLabel, _progressBar, versionLabel });
            this.Region = CreateRoundedRegion(420, 260, 15);
        }

        /// <summary>
        /// Calls from another thread are marshalled to the UI thread through a blocking Invoke.
        /// DoEvents then handles pending messages so the new text is painted even when the UI
        /// thread is itself busy with startup work.
        /// </summary>
        public void UpdateStatus(string text)
        {
            if (_statusLabel.InvokeRequired)
            {
                _statusLabel.Invoke(new Action(() => _statusLabel.Text = text));
            }
            else
            {
                _statusLabel.Text = text;
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Joins four quarter-circle arcs clockwise from the top-left corner, and CloseFigure adds
        /// the straight edges. For 420x260 with radius 15, the 30x30 arc boxes sit at (0,0),
        /// (390,0), (390,230) and (0,230).
        /// </summary>
        private static Region CreateRoundedRegion(int width, int height, int radius)
        {
            var path = new GraphicsPath();
            path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
            path.AddArc(width - radius * 2, 0, radius * 2, radius * 2, 270, 90);
            path.AddArc(width - radius * 2, height - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(0, height - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();
            return new Region(path);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The rectangle is one pixel short of the width and height so its right and bottom
            // lines stay inside the form; the rounded region clips its corners.
            using (var pen = new Pen(Color.FromArgb(230, 230, 230), 1))
                e.Graphics.DrawRectangle(pen, 0, 0, this.Width - 1, this.Height - 1);
        }
    }
}
