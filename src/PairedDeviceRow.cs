using System;
using System.Windows.Forms;

namespace LomoType
{
    /// <summary>
    /// A list row: rounded border on a light fill, the border darkening while the mouse is over
    /// the row or any of its labels.
    /// </summary>
    public class PairedDeviceRow : Panel
    {
        private bool _hover;

        public PairedDeviceRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = UiTheme.FillLight;
            ControlAdded += (s, e) =>
            {
                e.Control.MouseEnter += (_, __) => SetHover(true);
                e.Control.MouseLeave += (_, __) => UpdateHover();
            };
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            SetHover(true);
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            UpdateHover();
            base.OnMouseLeave(e);
        }

        // Moving onto a child label makes the row itself report a leave, so the pointer is checked.
        private void UpdateHover() => SetHover(ClientRectangle.Contains(PointToClient(Cursor.Position)));

        private void SetHover(bool hover)
        {
            if (_hover == hover) return;
            _hover = hover;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            RoundedShape.Paint(this, e.Graphics, UiTheme.FillLight, _hover ? UiTheme.BorderHover : UiTheme.BorderLight);
        }
    }
}
