/*
 * Provides an on/off switch drawn entirely by hand, with its label text on the left and a rounded
 * track with a white knob in the right 44 pixels. Setting Checked repaints and raises
 * CheckedChanged only when the value really changes. Mouse clicks and the Space key both toggle
 * it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VramMonitorPortable
{
    internal sealed class ToggleSwitchControl : Control
    {
        private bool isChecked;

        public event EventHandler? CheckedChanged;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ToggleSwitchControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; ForeColor = Color.FromArgb(185, 193, 207); Font = new Font("Segoe UI", 9F); Cursor = Cursors.Hand; TabStop = true;
            // The accessible name starts empty and is then kept equal to Text by OnTextChanged.
            AccessibleRole = AccessibleRole.CheckButton; AccessibleName = "";
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }
        /// <summary>
        /// Toggling goes through the Checked setter, so both clicks and keys raise CheckedChanged.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Checked = !Checked; }
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Space) { Checked = !Checked; e.Handled = true; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The label area stops 58 pixels short of the right edge, leaving room for the
            // 44-pixel track plus a gap. Long labels end in an ellipsis.
            Rectangle textRect = new Rectangle(0, 0, Math.Max(0, Width - 58), Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, textRect, ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // The track is vertically centred and 22 pixels tall; a control shorter than 22 pixels
            // gets a negative trackY and clips the track.
            int trackX = Width - 44; int trackY = (Height - 22) / 2;
            Color trackColor = Checked ? Color.FromArgb(45, 190, 120) : Color.FromArgb(72, 78, 90);
            using (Brush trackBrush = new SolidBrush(trackColor))
            {
                // A 44x22 pill is built from a 22-pixel circle at each end plus a rectangle
                // bridging their centres.
                e.Graphics.FillEllipse(trackBrush, trackX, trackY, 22, 22);
                e.Graphics.FillEllipse(trackBrush, trackX + 44 - 22, trackY, 22, 22);
                e.Graphics.FillRectangle(trackBrush, trackX + 11, trackY, 22, 22);
            }
            // The 16-pixel knob is inset 3 pixels: it sits at trackX+3 when off and at trackX+25
            // when on.
            int knobX = Checked ? trackX + 44 - 16 - 3 : trackX + 3;
            int knobY = trackY + 3;
            using (Brush knobBrush = new SolidBrush(Color.White)) e.Graphics.FillEllipse(knobBrush, knobX, knobY, 16, 16);
        }
    }
}
