using System;
using System.Drawing;
using System.Windows.Forms;
using LomoType.Core;

namespace LomoType
{
    // Settings → 后缀键 tab. A list of mutually-exclusive preset suffixes plus
    // the delay between the transcribed text and the suffix key. Persists to
    // AppConfig and pushes the chosen spec through the apply callback immediately.
    //
    // Why presets and not freeform key picking: the UI idiom is a flat menu plus an
    // inline ms-delay field; adding a checkbox-of-modifiers + key picker on top would
    // push the panel into dialog territory. The common cases cover the realistic asks
    // (send / submit / different-context line breaks / cursor movement).
    public class SuffixPanel
    {
        private readonly AppConfig _config;
        private readonly Action<SuffixSpec> _applySuffix;
        private readonly Font _font;
        private InputSuffixPreset _selectedPreset;
        private TextBox _delayInput;
        private RoundedInputPanel _delayField;
        // Adaptive container — rows are paired rows (title + subtitle), so each
        // row is taller than the SettingsLayout.AddListItem standard. We build
        // the rows manually.
        private FlowLayoutPanel _presetList;
        // One "✓" Label per preset row, indexed to match Presets[] — kept so
        // SelectPreset can flip visibility without re-walking the row controls.
        private Label[] _checks;
        private const int CheckTailGap = 40;

        // Display order + label/hint copy. The first row is "none" so the default
        // is in the selected position on first open.
        private readonly (InputSuffixPreset Preset, string Title, string Subtitle)[] Presets =
        {
            (InputSuffixPreset.None,
             Strings.Get("suffix_preset_none_title"),
             Strings.Get("suffix_preset_none_desc")),
            (InputSuffixPreset.Enter,
             Strings.Get("suffix_preset_enter_title"),
             Strings.Get("suffix_preset_enter_desc")),
            (InputSuffixPreset.CtrlEnter,
             Strings.Get("suffix_preset_ctrlenter_title"),
             Strings.Get("suffix_preset_ctrlenter_desc")),
            (InputSuffixPreset.Tab,
             Strings.Get("suffix_preset_tab_title"),
             Strings.Get("suffix_preset_tab_desc")),
            (InputSuffixPreset.ShiftEnter,
             Strings.Get("suffix_preset_shiftenter_title"),
             Strings.Get("suffix_preset_shiftenter_desc")),
            (InputSuffixPreset.ArrowUp,
             Strings.Get("suffix_preset_arrowup_title"),
             Strings.Get("suffix_preset_arrowup_desc")),
            (InputSuffixPreset.ArrowDown,
             Strings.Get("suffix_preset_arrowdown_title"),
             Strings.Get("suffix_preset_arrowdown_desc")),
            (InputSuffixPreset.ArrowLeft,
             Strings.Get("suffix_preset_arrowleft_title"),
             Strings.Get("suffix_preset_arrowleft_desc")),
            (InputSuffixPreset.ArrowRight,
             Strings.Get("suffix_preset_arrowright_title"),
             Strings.Get("suffix_preset_arrowright_desc")),
        };

        public SuffixPanel(AppConfig config, Action<SuffixSpec> applySuffix, Font font)
        {
            _config = config;
            _applySuffix = applySuffix;
            _font = font;
            // Starting from the saved preset lets the check marks in BuildPresetRows show the
            // current choice on open.
            _selectedPreset = _config.InputSuffixPreset;
        }

        public Panel Build()
        {
            var panel = new Panel();
            int y = 20;

            SettingsLayout.AddSection(panel, ref y,
                Strings.Get("suffix_section_title"),
                Strings.Get("suffix_section_desc"),
                _font);

            // The list is given 200px and y then advances by 220, leaving a 20px gap before the
            // delay row.
            _presetList = SettingsLayout.AddAdaptiveWidthList(panel, y, 200);
            BuildPresetRows();
            y += 220;

            // Custom-delay row: 80px input, right-aligned next to the title.
            _delayInput = new TextBox
            {
                Text = _config.InputSuffixDelay.ToString(),
                Width = 80,
                MaxLength = 5,
                TextAlign = HorizontalAlignment.Left,
            };
            // Rounded wrapper so the input shares the same rounded look as the
            // other text fields in the app.
            _delayField = new RoundedInputPanel(_delayInput, _font);

            SettingsLayout.AddControlRow(panel, ref y,
                Strings.Get("suffix_delay_title"),
                Strings.Get("suffix_delay_desc"),
                _font, _delayField, SettingsLayout.PinRightCentered, out Label delayTitle);

            // Control characters are let through so Backspace and clipboard shortcuts still work;
            // pasted text is not filtered here and is caught by Validating.
            _delayInput.KeyPress += (s, e) =>
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                    e.Handled = true;
            };
            // Digits-only typing still lets an empty field or a number above 10000 through
            // (MaxLength 5 allows up to 99999), so the range check lives here; cancelling keeps
            // focus in the box until the value is valid.
            _delayInput.Validating += (s, e) =>
            {
                if (!int.TryParse(_delayInput.Text, out int v) || v < 0 || v > 10000)
                {
                    MessageBox.Show(Strings.Get("suffix_delay_invalid_msg"), Strings.Get("suffix_delay_invalid_title"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                    _delayInput.SelectAll();
                }
            };
            // Validated only runs after Validating accepted the text, so v is already within
            // 0–10000 here; the delay is saved and pushed together with the current preset.
            _delayInput.Validated += (s, e) =>
            {
                if (int.TryParse(_delayInput.Text, out int v))
                {
                    _config.InputSuffixDelay = v;
                    _config.Save();
                    _applySuffix?.Invoke(new SuffixSpec(_config.InputSuffixPreset, v));
                }
            };
            _delayInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    // Moving focus off the box is what raises Validating/Validated, so Enter
                    // commits the delay the same way as tabbing away; suppressing the key stops
                    // the ding in a single-line TextBox.
                    delayTitle.Focus();
                }
            };
            UpdateDelayEnabled();
            return panel;
        }

        private void BuildPresetRows()
        {
            _checks = new Label[Presets.Length];
            for (int i = 0; i < Presets.Length; i++)
            {
                // Copied into a local so each lambda captures this row's preset rather than the
                // shared loop index.
                var preset = Presets[i].Preset;

                int rowW = SettingsLayout.ListRowWidth(_presetList);
                var row = new PairedDeviceRow
                {
                    Width = rowW,
                    Height = 48,
                    Margin = new Padding(0, 0, 0, 2),
                    Cursor = Cursors.Hand,
                };

                var lblTitle = new Label
                {
                    Text = Presets[i].Title,
                    Location = new Point(16, 6),
                    AutoSize = true,
                    Font = UiTheme.Bold(_font),
                    ForeColor = UiTheme.TextPrimary,
                    BackColor = Color.Transparent,
                    Cursor = Cursors.Hand,
                };
                row.Controls.Add(lblTitle);

                var lblDesc = new Label
                {
                    Text = Presets[i].Subtitle,
                    Location = new Point(16, 26),
                    AutoSize = true,
                    ForeColor = UiTheme.TextSubtle,
                    Font = UiTheme.Sized(_font, UiTheme.DescFontSize, FontStyle.Regular),
                    BackColor = Color.Transparent,
                    Cursor = Cursors.Hand,
                };
                row.Controls.Add(lblDesc);

                var check = new Label
                {
                    Text = "✓",
                    AutoSize = true,
                    Font = UiTheme.Bold(_font),
                    ForeColor = UiTheme.AccentGreen,
                    BackColor = Color.Transparent,
                    Visible = preset == _selectedPreset,
                    Cursor = Cursors.Hand,
                };
                // Anchor the check to the row's right edge instead of a hard-coded
                // X — when the row is resized the check follows.
                check.Location = new Point(row.Width - CheckTailGap, 14);
                // Only X follows the width; Y stays at the value set above.
                row.Resize += (s, e) => { check.Location = new Point(row.Width - CheckTailGap, check.Location.Y); };
                row.Controls.Add(check);
                _checks[i] = check;

                // The labels sit on top of the row and take their own clicks, so each child gets
                // the same handler to make the whole row clickable.
                row.Click += (s, e) => SelectPreset(preset);
                lblTitle.Click += (s, e) => SelectPreset(preset);
                lblDesc.Click += (s, e) => SelectPreset(preset);
                check.Click += (s, e) => SelectPreset(preset);

                _presetList.Controls.Add(row);
            }
        }

        /// <summary>
        /// Every click persists and applies at once, even if the same preset is clicked again; the
        /// spec carries the saved delay, not unsaved text still in the box.
        /// </summary>
        private void SelectPreset(InputSuffixPreset preset)
        {
            _selectedPreset = preset;
            _config.InputSuffixPreset = preset;
            _config.Save();
            _applySuffix?.Invoke(new SuffixSpec(preset, _config.InputSuffixDelay));
            RefreshSelection();
            // With "none" there is no key to delay, so the delay box is locked but keeps its value
            // for when a key preset is picked again.
            UpdateDelayEnabled();
        }

        private void RefreshSelection()
        {
            // _checks is filled in BuildPresetRows; before Build runs there is nothing to refresh.
            if (_checks == null) return;
            for (int i = 0; i < _checks.Length; i++)
            {
                // Visibility is decided by matching the preset value, so _checks and Presets must
                // stay in the same order and length.
                if (_checks[i] != null)
                    _checks[i].Visible = Presets[i].Preset == _selectedPreset;
            }
        }

        private void UpdateDelayEnabled()
        {
            // Build creates the delay controls after BuildPresetRows, so this guard covers calls
            // made before they exist.
            if (_delayInput == null || _delayField == null) return;
            bool enabled = _selectedPreset != InputSuffixPreset.None;
            _delayInput.Enabled = enabled;
            // Grey out the wrapper to match the disabled TextBox so the user sees the
            // input is locked while still preserving the configured value.
            var bg = enabled ? UiTheme.Background : UiTheme.FillLight;
            _delayField.BackColor = bg;
            _delayInput.BackColor = bg;
        }

        public void Dispose() { }
    }
}
