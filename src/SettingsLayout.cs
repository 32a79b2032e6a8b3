using System;
using System.Drawing;
using System.Windows.Forms;

namespace LomoType
{
    /// <summary>
    /// Layout helpers for the settings pages. Pages are built before they are docked, so every
    /// placement that depends on the page's width follows its Resize.
    /// </summary>
    internal static class SettingsLayout
    {
        private const int Margin = 24;
        private const int RowHeight = 44;

        /// <summary>Puts the control at y, centred in the parent, and keeps it centred.</summary>
        public static void CenterHorizontally(Control parent, Control control, int y)
        {
            control.Top = y;
            Action center = () => control.Left = Math.Max(0, (parent.ClientSize.Width - control.Width) / 2);
            center();
            parent.Resize += (s, e) => center();
        }

        /// <summary>A bold title over a muted description; y moves below them.</summary>
        public static void AddSection(Panel panel, ref int y, string title, string desc, Font font)
        {
            var titleLabel = new Label { Text = title, AutoSize = true, Font = UiTheme.Bold(font), ForeColor = UiTheme.TextPrimary, Location = new Point(Margin, y) };
            panel.Controls.Add(titleLabel);
            y += 24;
            var descLabel = new Label { Text = desc, AutoSize = true, Font = UiTheme.Sized(font, UiTheme.DescFontSize), ForeColor = UiTheme.TextSubtle, Location = new Point(Margin, y) };
            panel.Controls.Add(descLabel);
            y += 28;
        }

        /// <summary>A top-down list at y whose width, and its rows' widths, follow the panel.</summary>
        public static FlowLayoutPanel AddAdaptiveWidthList(Panel panel, int y, int height)
        {
            var list = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Location = new Point(Margin, y),
                Size = new Size(Math.Max(0, panel.ClientSize.Width - 2 * Margin), height),
            };
            panel.Resize += (s, e) => list.Width = Math.Max(0, panel.ClientSize.Width - 2 * Margin);
            list.Resize += (s, e) =>
            {
                foreach (Control row in list.Controls)
                    row.Width = ListRowWidth(list);
            };
            panel.Controls.Add(list);
            return list;
        }

        /// <summary>The row width that fits the list, leaving room for its scroll bar.</summary>
        public static int ListRowWidth(FlowLayoutPanel list)
        {
            return Math.Max(0, list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
        }

        /// <summary>
        /// Title and description on the left, the control placed on the row by <paramref name="place"/>;
        /// y moves below the row.
        /// </summary>
        public static void AddControlRow(Panel panel, ref int y, string title, string desc, Font font,
                                         Control control, Action<Control, Control, int, int> place, out Label titleLabel)
        {
            titleLabel = new Label { Text = title, AutoSize = true, Font = UiTheme.Bold(font), ForeColor = UiTheme.TextPrimary, Location = new Point(Margin, y) };
            panel.Controls.Add(titleLabel);
            var descLabel = new Label { Text = desc, AutoSize = true, Font = UiTheme.Sized(font, UiTheme.DescFontSize), ForeColor = UiTheme.TextSubtle, Location = new Point(Margin, y + 22) };
            panel.Controls.Add(descLabel);
            int height = Math.Max(RowHeight, control.Height);
            panel.Controls.Add(control);
            place(panel, control, y, height);
            y += height + 16;
        }

        /// <summary>Holds the control at the parent's right edge, centred on the row.</summary>
        public static void PinRightCentered(Control parent, Control control, int rowTop, int rowHeight)
        {
            control.Top = rowTop + (rowHeight - control.Height) / 2;
            Action pin = () => control.Left = Math.Max(0, parent.ClientSize.Width - Margin - control.Width);
            pin();
            parent.Resize += (s, e) => pin();
        }
    }
}
