using System.Drawing;
using System.Windows.Forms;

namespace LomoType
{
    /// <summary>
    /// Hosts a borderless TextBox inside a rounded border, 18 px wider than the TextBox.
    /// </summary>
    public class RoundedInputPanel : Panel
    {
        private const int SidePadding = 9;
        private const int VerticalPadding = 6;

        public TextBox Hosted { get; }

        public RoundedInputPanel(TextBox hosted, Font font)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Hosted = hosted;
            hosted.BorderStyle = BorderStyle.None;
            hosted.Font = font;
            BackColor = UiTheme.Background;
            hosted.BackColor = BackColor;
            Size = new Size(hosted.Width + 2 * SidePadding, hosted.PreferredHeight + 2 * VerticalPadding);
            hosted.Location = new Point(SidePadding, (Height - hosted.Height) / 2);
            Controls.Add(hosted);
            // Clicking the padding focuses the box, as a click on a bordered TextBox would.
            Click += (s, e) => hosted.Focus();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            RoundedShape.Paint(this, e.Graphics, BackColor, UiTheme.BorderDefault);
        }
    }
}
