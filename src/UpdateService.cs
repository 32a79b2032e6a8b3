/*
 * Checks for a newer release and runs the install flow from a window. CheckAsync fetches the
 * manifest, records AvailableVersion and passes all window and message-box work to the UI
 * callback, reusing an open UpdateWindow. UpdateWindow shows the changelog and downloads the
 * installer on request. Closing the window cancels the download, and a finished file runs only
 * after its MD5 matches.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LomoType
{
    public sealed class UpdateService
    {
        /// <summary>
        /// Newer version as three parts, or null after a check finds none; a failed fetch leaves it
        /// unchanged.
        /// </summary>
        public string AvailableVersion { get; private set; }
        public Version CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Runs a delegate on the UI thread; CheckAsync touches forms only inside delegates passed
        /// here.
        /// </summary>
        private readonly Action<Action> _uiPost;
        /// <summary>
        /// Window from an earlier check; FormClosed resets it to null so the next check builds a
        /// new one.
        /// </summary>
        private UpdateWindow _shownWindow;

        public UpdateService(Action<Action> uiPost)
        {
            _uiPost = uiPost ?? throw new ArgumentNullException("uiPost");
        }

        /// <summary>
        /// manual decides only whether an already-latest result is reported; a null manifest from a
        /// failed fetch returns silently either way, and other exceptions are logged.
        /// </summary>
        public async Task CheckAsync(bool manual)
        {
            UpdateManifest manifest;
            try
            {
                manifest = await UpdateManifest.Fetch();
                if (manifest == null) return;

                Version latest;
                if (manifest.IsNewerThan(CurrentVersion, out latest))
                {
                    AvailableVersion = latest.ToString(3);
                    _uiPost(() =>
                    {
                        // An existing window is restored and brought forward instead of
                        // duplicated; it keeps the manifest it was built with.
                        if (_shownWindow != null && !_shownWindow.IsDisposed)
                        {
                            if (_shownWindow.WindowState == FormWindowState.Minimized)
                                _shownWindow.WindowState = FormWindowState.Normal;
                            _shownWindow.Show();
                            _shownWindow.Activate();
                            return;
                        }
                        var win = new UpdateWindow(manifest, latest);
                        win.FormClosed += (s, ev) => { _shownWindow = null; };
                        _shownWindow = win;
                        win.Show();
                    });
                }
                else
                {
                    AvailableVersion = null;
                    if (manual)
                        _uiPost(() => MessageBox.Show(
                            Strings.Get("update_already_latest_msg"),
                            "LomoType",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information));
                }
            }
            catch (Exception ex) { Logger.Error("Update: check failed", ex); }
        }
    }

    /// <summary>
    /// Dialog that shows one manifest's changelog and makes a single download, verify and install
    /// attempt, started by its button.
    /// </summary>
    public class UpdateWindow : Form
    {
        private readonly UpdateManifest _manifest;
        private readonly Version _targetVersion;
        private readonly RichTextBox _changelogBox;
        private readonly ProgressBar _progressBar;
        private readonly Panel _progressPanel;
        private readonly RoundedButton _installButton;
        /// <summary>
        /// _downloadClient and _tempPath are set per download; _downloading tells OnFormClosing
        /// whether a transfer must be cancelled.
        /// </summary>
        private System.Net.WebClient _downloadClient;
        private string _tempPath;
        private bool _downloading;

        /// <summary>
        /// Hides the caret of the read-only changelog; it is called on focus and on each mouse
        /// press.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool HideCaret(IntPtr hWnd);

        public UpdateWindow(UpdateManifest manifest, Version targetVersion)
        {
            _manifest = manifest;
            _targetVersion = targetVersion;
            Text = Strings.Get("update_window_title").Replace("{version}", _targetVersion.ToString());
            StartPosition = FormStartPosition.CenterScreen;
            Size = new System.Drawing.Size(500, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            string raw = manifest.changelog;
            _changelogBox = new RichTextBox
            {
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = UiTheme.ControlBackground,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Dock = DockStyle.Fill,
                HideSelection = false
            };
            if (string.IsNullOrWhiteSpace(raw))
            {
                _changelogBox.Text = Strings.Get("update_no_changelog");
            }
            else
            {
                // Literal backslash-n and backslash-t pairs in the changelog become a real newline
                // and tab before RTF rendering.
                raw = raw.Replace("\\n", "\n").Replace("\\t", "\t");
                _changelogBox.Rtf = ChangelogRtfRenderer.Render(raw);
            }
            _changelogBox.Enter += (s, ev) => HideCaret(_changelogBox.Handle);
            _changelogBox.MouseDown += (s, ev) => HideCaret(_changelogBox.Handle);

            _progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = 24,
                Style = ProgressBarStyle.Blocks
            };
            _progressPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                Padding = new System.Windows.Forms.Padding(10, 0, 10, 10),
                Visible = false
            };
            _progressPanel.Controls.Add(_progressBar);

            _installButton = new RoundedButton
            {
                Text = Strings.Get("update_install_button"),
                Size = new System.Drawing.Size(120, 32)
            };
            _installButton.Click += OnInstallClick;

            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 44
            };
            // The panel is not laid out yet, so its default 200-pixel width applies: Left = (200 -
            // 120) / 2 = 40, Top = (44 - 32) / 2 = 6; the Resize handler recenters horizontally
            // once docking sets the real width.
            _installButton.Left = (bottomPanel.ClientSize.Width - _installButton.Width) / 2;
            _installButton.Top = (bottomPanel.ClientSize.Height - _installButton.Height) / 2;
            bottomPanel.Controls.Add(_installButton);
            bottomPanel.Resize += (s, ev) =>
            {
                _installButton.Left = (bottomPanel.ClientSize.Width - _installButton.Width) / 2;
            };

            var changelogPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(10)
            };
            changelogPanel.Controls.Add(_changelogBox);

            // Docking handles the last-added control first, so bottomPanel takes the bottom edge,
            // the progress panel sits above it and the changelog fills the rest.
            Controls.Add(changelogPanel);
            Controls.Add(_progressPanel);
            Controls.Add(bottomPanel);
        }

        private void OnInstallClick(object sender, EventArgs e)
        {
            // The button is never re-enabled, so one window starts at most one download.
            _installButton.Enabled = false;
            _installButton.Text = Strings.Get("update_downloading");
            _progressPanel.Visible = true;
            _downloading = true;

            _downloadClient = new System.Net.WebClient();
            _tempPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                string.Format("LomoType-Setup-{0}.exe", _targetVersion));

            _downloadClient.DownloadProgressChanged += (s, ev) =>
            {
                _progressBar.Value = ev.ProgressPercentage;
            };
            _downloadClient.DownloadFileCompleted += OnDownloadComplete;
            // WebClient raises its progress and completion events through the UI thread's
            // synchronization context, so the handlers update controls directly.
            _downloadClient.DownloadFileAsync(new Uri(_manifest.url), _tempPath);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing mid-download cancels and disposes the client and deletes the partial file;
            // OnDownloadComplete returns early for a cancelled transfer.
            if (_downloading && _downloadClient != null)
            {
                _downloadClient.CancelAsync();
                _downloadClient.Dispose();
                _downloadClient = null;
                try { System.IO.File.Delete(_tempPath); } catch { }
            }
            base.OnFormClosing(e);
        }

        private void OnDownloadComplete(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Cleared first so a later close does not try to cancel a finished transfer.
            _downloading = false;
            _downloadClient?.Dispose();
            _downloadClient = null;

            // A cancelled transfer came from OnFormClosing, which already removed the file.
            if (e.Cancelled) return;
            // On a network or file error, the message shows the exception text and the window
            // closes.
            if (e.Error != null)
            {
                Logger.Error("Update: download failed — " + e.Error.GetType().Name + ": " + e.Error.Message);
                MessageBox.Show(
                    Strings.Get("update_download_failed_msg").Replace("{error}", e.Error.Message),
                    Strings.Get("update_error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // MD5 verification; a manifest without a hash fails it, so an unverified download is never started.
            string expected = (_manifest.md5 ?? "").ToLowerInvariant();
            // Both sides are lowercase hex, so a manifest hash written in upper case still matches
            // under ordinal comparison.
            string actual = ComputeMd5(_tempPath);
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
            {
                Logger.Error("Update: MD5 mismatch — expected=" + expected + " actual=" + actual);
                MessageBox.Show(
                    Strings.Get("update_md5_failed_msg").Replace("{expected}", _manifest.md5).Replace("{actual}", actual),
                    Strings.Get("update_error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                try { System.IO.File.Delete(_tempPath); } catch { }
                Close();
                return;
            }

            // Starts the verified installer through the shell, then ends the message loop, closing
            // all forms.
            System.Diagnostics.Process.Start(_tempPath);
            Application.Exit();
        }

        /// <summary>
        /// Hashes the file as a stream; e.g. hash bytes 9E 10 print as "9E-10" and return as
        /// "9e10".
        /// </summary>
        private static string ComputeMd5(string filePath)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = System.IO.File.OpenRead(filePath))
            {
                byte[] hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
