using System;
using System.Drawing;
using System.Windows.Forms;
using LomoType.Core;

namespace LomoType
{
    /// <summary>
    /// The main window: the Hotkey, Suffix and About pages. Closing it ends the program.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        private readonly AppConfig _config;
        private readonly Font _font;
        private readonly GestureTracker _gestureTracker;
        private readonly SuffixPanel _suffixPanel;
        private readonly AboutPanel _aboutPanel;
        private TextBox _hotkeyBox;
        private Label _hotkeyStatus;
        private HotkeySpec _capturedHotkey;

        public SettingsForm(AppConfig config, Action<SuffixSpec> applySuffix, UpdateService updates)
        {
            _config = config;
            _font = UiTheme.CreateBase();
            Text = Strings.Get("settings_window_title");
            Font = _font;
            BackColor = UiTheme.Background;
            ClientSize = new Size(640, 560);
            StartPosition = FormStartPosition.CenterScreen;

            _gestureTracker = new GestureTracker(IsKeyActuallyDown);
            _gestureTracker.GestureCompleted += OnGestureCompleted;
            _suffixPanel = new SuffixPanel(config, applySuffix, _font);
            _aboutPanel = new AboutPanel(
                () => updates.CurrentVersion.ToString(3),
                () => updates.AvailableVersion,
                () => { _ = updates.CheckAsync(true); },
                () =>
                {
                    _config.DeveloperMode = !_config.DeveloperMode;
                    _config.Save();
                },
                _font);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(Page("tab_hotkey", BuildHotkeyPage()));
            tabs.TabPages.Add(Page("tab_suffix", _suffixPanel.Build()));
            tabs.TabPages.Add(Page("tab_about", _aboutPanel.Build()));
            Controls.Add(tabs);
        }

        private static TabPage Page(string titleKey, Panel content)
        {
            content.Dock = DockStyle.Fill;
            var page = new TabPage(Strings.Get(titleKey)) { BackColor = UiTheme.Background };
            page.Controls.Add(content);
            return page;
        }

        private Panel BuildHotkeyPage()
        {
            var panel = new Panel();
            int y = 20;
            SettingsLayout.AddSection(panel, ref y, Strings.Get("hotkey_title"), Strings.Get("hotkey_desc"), _font);
            y += 12;

            _hotkeyBox = new TextBox
            {
                ReadOnly = true,
                ShortcutsEnabled = false,
                Width = 260,
                TextAlign = HorizontalAlignment.Center,
                Text = _config.Hotkey.ToDisplayString(),
            };
            var field = new RoundedInputPanel(_hotkeyBox, UiTheme.Sized(_font, UiTheme.SubtitleFontSize));
            SettingsLayout.CenterHorizontally(panel, field, y);
            panel.Controls.Add(field);
            y += field.Height + 20;

            // While the box has focus, every key and mouse press and release is a part of the
            // gesture being captured, Tab and arrows included.
            _hotkeyBox.Enter += (s, e) =>
            {
                _gestureTracker.Reset();
                _hotkeyBox.Text = Strings.Get("hotkey_capture_hint");
            };
            _hotkeyBox.PreviewKeyDown += (s, e) => e.IsInputKey = true;
            _hotkeyBox.KeyDown += (s, e) =>
            {
                _gestureTracker.KeyDown(e.KeyCode);
                e.Handled = e.SuppressKeyPress = true;
            };
            _hotkeyBox.KeyUp += (s, e) =>
            {
                _gestureTracker.KeyUp(e.KeyCode);
                e.Handled = true;
            };
            _hotkeyBox.MouseDown += (s, e) =>
            {
                Keys token = GestureTracker.MouseTokenFor(e.Button);
                if (token != Keys.None) _gestureTracker.KeyDown(token);
            };
            _hotkeyBox.MouseUp += (s, e) =>
            {
                Keys token = GestureTracker.MouseTokenFor(e.Button);
                if (token != Keys.None) _gestureTracker.KeyUp(token);
            };

            var apply = new RoundedButton { Text = Strings.Get("hotkey_apply"), Size = new Size(100, 32), AccentFill = UiTheme.AccentGreen };
            var reset = new RoundedButton { Text = Strings.Get("hotkey_reset"), Size = new Size(100, 32) };
            var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            buttons.Controls.Add(reset);
            buttons.Controls.Add(apply);
            SettingsLayout.CenterHorizontally(panel, buttons, y);
            panel.Controls.Add(buttons);
            y += 52;

            _hotkeyStatus = new Label
            {
                Text = Strings.Get("hotkey_status_idle"),
                AutoSize = false,
                Size = new Size(560, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.TextSubtle,
                Font = UiTheme.Sized(_font, UiTheme.StatusFontSize),
            };
            SettingsLayout.CenterHorizontally(panel, _hotkeyStatus, y);
            panel.Controls.Add(_hotkeyStatus);

            apply.Click += (s, e) =>
            {
                if (_capturedHotkey != null && HotkeySpec.IsValid(_capturedHotkey.ToDisplayString()))
                {
                    _config.Hotkey = _capturedHotkey;
                    _config.Save();
                    _hotkeyStatus.Text = Strings.Get("hotkey_status_apply_success");
                }
                else
                {
                    _hotkeyStatus.Text = Strings.Get("hotkey_status_invalid");
                }
            };
            reset.Click += (s, e) =>
            {
                _capturedHotkey = null;
                _config.Hotkey = HotkeySpec.Default;
                _config.Save();
                _hotkeyBox.Text = HotkeySpec.Default.ToDisplayString();
                _hotkeyStatus.Text = Strings.Get("hotkey_status_reset_success");
            };
            return panel;
        }

        private void OnGestureCompleted(Keys modifiers, Keys mainKey, bool isMouseGesture)
        {
            var gesture = new GestureCapturedEventArgs(modifiers, mainKey, isMouseGesture);
            _hotkeyBox.Text = GestureFormatter.Format(gesture);
            var hotkeyModifiers = HotkeyModifiers.None;
            if ((modifiers & Keys.Control) != 0) hotkeyModifiers |= HotkeyModifiers.Ctrl;
            if ((modifiers & Keys.Shift) != 0) hotkeyModifiers |= HotkeyModifiers.Shift;
            if ((modifiers & Keys.Alt) != 0) hotkeyModifiers |= HotkeyModifiers.Alt;
            if ((modifiers & (Keys.LWin | Keys.RWin)) != 0) hotkeyModifiers |= HotkeyModifiers.Win;
            _capturedHotkey = new HotkeySpec(hotkeyModifiers, (uint)gesture.MainKey);
        }

        /// <summary>
        /// Windows Forms tells the state of Shift, Ctrl, Alt and the mouse buttons; any other key
        /// is taken as still down.
        /// </summary>
        private static bool IsKeyActuallyDown(Keys key)
        {
            switch (key)
            {
                case Keys.ShiftKey: return (ModifierKeys & Keys.Shift) != 0;
                case Keys.ControlKey: return (ModifierKeys & Keys.Control) != 0;
                case Keys.Menu: return (ModifierKeys & Keys.Alt) != 0;
                case Keys.LButton: return (MouseButtons & MouseButtons.Left) != 0;
                case Keys.RButton: return (MouseButtons & MouseButtons.Right) != 0;
                case Keys.MButton: return (MouseButtons & MouseButtons.Middle) != 0;
                case Keys.XButton1: return (MouseButtons & MouseButtons.XButton1) != 0;
                case Keys.XButton2: return (MouseButtons & MouseButtons.XButton2) != 0;
                default: return true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _aboutPanel.Dispose();
                _suffixPanel.Dispose();
            }
            base.Dispose(disposing);
            if (disposing) _font.Dispose();
        }
    }
}
