/*
 * Shows a borderless, always-on-top window with the pairing code, whose controls call back into
 * the transport. Clicking the code asks for a new one, and the close glyph or Escape disconnects
 * the current peer with PcQuit. Show builds the form once, and later calls only swap the code
 * text. UpdateCode, ShowError and Close marshal onto the UI thread with BeginInvoke when called
 * from another thread. Close disposes the form and clears the fields, so a following Show builds a
 * fresh window.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LomoType
{
    public class PairingWindow : IDisposable
    {
        private readonly ITransportServer _transport;
        /// <summary>
        /// Called with false when the optional checkbox becomes checked; it may be null, in which
        /// case nothing is called.
        /// </summary>
        private readonly Action<bool> _onDisablePairing;
        /// <summary>
        /// Fixed at construction; it decides whether Show adds the disable checkbox.
        /// </summary>
        private readonly bool _showDisableOption;
        private Form _form;
        private Label _codeLabel;
        private Label _errorLabel;

        public PairingWindow(ITransportServer transport, Action<bool> onDisablePairing = null, bool showDisableOption = false)
        {
            _transport = transport;
            _onDisablePairing = onDisablePairing;
            _showDisableOption = showDisableOption;
        }

        /// <summary>
        /// Creates the form on the calling thread, which then owns it; the other methods use
        /// InvokeRequired to reach back to that thread.
        /// </summary>
        public void Show(string code)
        {
            // 已有窗口 → 更新验证码
            if (_form != null)
            {
                // A repeat call keeps the existing window, including whether the error label is
                // showing; only the code text changes.
                UpdateCode(code);
                return;
            }

            // The form has a fixed 260 by 240 size, and every child control below is placed by
            // absolute coordinates within it.
            _form = new Form
            {
                Text = "",
                FormBorderStyle = FormBorderStyle.None,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(260, 240),
                BackColor = UiTheme.PairingBackground,
            };

            // 标题提示
            var titleLabel = new Label
            {
                Text = Strings.Get("pairing_code_title"),
                Font = UiTheme.CreateFont(UiTheme.BaseFontFamily, UiTheme.SubtitleFontSize, FontStyle.Regular),
                ForeColor = UiTheme.PairingTitleText,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(260, 36),
                Location = new Point(0, 28),
                BackColor = Color.Transparent
            };

            // 关闭按钮（右上角 ×，悬停变红）
            var closeBtn = new Label
            {
                Text = "×",
                Font = UiTheme.CreateFont(UiTheme.CloseGlyphFontFamily, UiTheme.CloseGlyphFontSize, FontStyle.Regular),
                ForeColor = UiTheme.PairingCloseIdle,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(32, 32),
                Location = new Point(222, 4),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            
            // The close glyph does not close the form itself; it only asks the transport to drop
            // the current connection with PcQuit.
            closeBtn.Click += (s, e) => _transport.DisconnectCurrent(ControlMessageType.PcQuit);
            // Hovering turns the glyph red, and leaving restores the idle colour.
            closeBtn.MouseEnter += (s, e) => closeBtn.ForeColor = UiTheme.DangerRed;
            closeBtn.MouseLeave += (s, e) => closeBtn.ForeColor = UiTheme.PairingCloseIdle;

            // 验证码（可点击切换）
            _codeLabel = new Label
            {
                Text = code,
                Font = UiTheme.CreateFont(UiTheme.CodeFontFamily, UiTheme.PairingCodeFontSize, FontStyle.Bold),
                ForeColor = UiTheme.PairingCodeText,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(240, 64),
                Location = new Point(10, 76),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            
            // 点击验证码立即切换生成一个新验证码
            _codeLabel.Click += (s, e) => _transport.RegeneratePairingCode();

            // 底部提示（点击上方验证码可以换个新验证码）
            var refreshHintLabel = new Label
            {
                Text = Strings.Get("pairing_code_refresh_hint"),
                Font = UiTheme.CreateFont(UiTheme.BaseFontFamily, UiTheme.BaseFontSize, FontStyle.Regular),
                ForeColor = UiTheme.TextMuted,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(240, 24),
                Location = new Point(10, 148),
                BackColor = Color.Transparent
            };

            // 错误提示（默认隐藏，验证失败显示）
            _errorLabel = new Label
            {
                Text = Strings.Get("pairing_code_error"),
                Font = UiTheme.CreateFont(UiTheme.BaseFontFamily, UiTheme.BaseFontSize, FontStyle.Regular),
                ForeColor = UiTheme.DangerRed,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(240, 24),
                Location = new Point(10, 155),
                Visible = false,
                BackColor = Color.Transparent
            };

            // Only the transition to checked invokes the callback, always with false; unchecking
            // again does nothing.
            if (_showDisableOption)
            {
                var disableCheckbox = new CheckBox
                {
                    Text = Strings.Get("pairing_disable_checkbox"),
                    Font = UiTheme.CreateFont(UiTheme.BaseFontFamily, UiTheme.BaseFontSize, FontStyle.Regular),
                    ForeColor = UiTheme.PairingHintText,
                    AutoSize = true,
                    BackColor = Color.Transparent
                };
                // The checkbox is centred horizontally by its preferred width; for example, client
                // width 260 and preferred width 180 give x = 40.
                disableCheckbox.Location = new Point((_form.ClientSize.Width - disableCheckbox.PreferredSize.Width) / 2, 200);
                disableCheckbox.CheckedChanged += (s, e) =>
                {
                    if (disableCheckbox.Checked)
                        _onDisablePairing?.Invoke(false);
                };
                _form.Controls.Add(disableCheckbox);
            }

            // Escape has the same effect as the close glyph.
            _form.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    _transport.DisconnectCurrent(ControlMessageType.PcQuit);
            };

            // In WinForms, controls added earlier stay on top. So the error label, added before
            // the refresh hint whose bounds it overlaps, covers the hint once it is made visible.
            _form.Controls.Add(_codeLabel);
            _form.Controls.Add(_errorLabel);
            _form.Controls.Add(closeBtn);
            _form.Controls.Add(titleLabel);
            _form.Controls.Add(refreshHintLabel);

            // The region is built on Shown, when Width and Height hold the final window size. It
            // clips the window to corners rounded with a 32-pixel ellipse.
            _form.Shown += (s, e) =>
            {
                IntPtr hRgn = CreateRoundRectRgn(0, 0, _form.Width, _form.Height, 32, 32);
                _form.Region = Region.FromHrgn(hRgn);
                // The Region holds a copy, so the native handle is released here.
                DeleteObject(hRgn);
            };

            // The form is modeless, so this returns at once and the form depends on the calling
            // thread's message loop.
            _form.Show();
        }

        public void UpdateCode(string code)
        {
            // 线程安全更新
            if (_codeLabel == null) return;
            // BeginInvoke queues the change and returns without waiting, so the text updates later
            // on the UI thread.
            if (_codeLabel.InvokeRequired)
                _codeLabel.BeginInvoke(new Action(() => _codeLabel.Text = code));
            else
                _codeLabel.Text = code;
        }

        public void ShowError()
        {
            // Does nothing before Show or after Close, because the label field is null then.
            if (_errorLabel == null) return;
            if (_errorLabel.InvokeRequired)
                _errorLabel.BeginInvoke(new Action(() => _errorLabel.Visible = true));
            else
                _errorLabel.Visible = true;
        }

        public void Close()
        {
            if (_form == null) return;
            // Copied to a local so the queued lambda still reaches the form after the fields are
            // cleared below.
            var form = _form;
            try
            {
                if (form.InvokeRequired)
                    form.BeginInvoke(new Action(() => { form.Close(); form.Dispose(); }));
                else
                {
                    form.Close();
                    form.Dispose();
                }
            }
            catch { }
            // The fields are cleared even if closing threw, so the next Show creates a new window.
            _form = null;
            _codeLabel = null;
            _errorLabel = null;
        }

        public void Dispose()
        {
            // Dispose is the same as Close; a second call returns early because the form field is
            // already null.
            Close();
        }

        /// <summary>
        /// Returns a native region handle that must be freed with DeleteObject, which the Shown
        /// handler does.
        /// </summary>
        [DllImport("Gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

        [DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
