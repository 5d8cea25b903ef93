/*
 * Draws a borderless, always-on-top corner overlay that shows VRAM and RAM usage as two bars
 * meeting at a corner, plus optional GPU power and temperature text. Each finished frame goes to
 * AlphaWindow.Present instead of normal Windows Forms painting. Setters clamp their inputs, then
 * either recompute the layout, which resizes and repositions the form, or only queue a render. All
 * pixel sizes are scaled from the primary display size. Rendering is coalesced through a single
 * queued BeginInvoke, so a burst of updates produces one frame.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VramMonitorPortable
{
    internal sealed class OverlayIndicatorForm : Form
    {
        /// <summary>
        /// Space in unscaled pixels between the end of each bar and its marker square; it is scaled
        /// like the other sizes in RecalculateLayout.
        /// </summary>
        private const int MarkerGap = 14;

        /// <summary>
        /// Bounds the layout was last computed for. It starts empty, so the constructor's first
        /// UpdateDisplayBounds call never matches it and always builds a layout.
        /// </summary>
        private Rectangle displayBounds;
        /// <summary>
        /// The render fields hold scaled, screen-clamped values derived by RecalculateLayout, while
        /// the unscaled settings below are what the setters store.
        /// </summary>
        private int renderBarThickness;
        private int renderLength;
        private int renderMarkerGap;
        private int renderTextSize;
        private int renderOffsetX;
        private int renderOffsetY;

        private int barThickness = 3;
        private int maximumLength = 150;
        /// <summary>
        /// Only UpdateDisplayBounds assigns this, from ScaleForDisplay.
        /// </summary>
        internal double ResolutionScale { get; private set; }
        private bool showGpuPowerText = false;
        private bool showGpuTemperatureText = false;
        private int gpuTextSize = 16;
        private int gpuTextRotationDegrees = 0;
        private int gpuTextSpacing = 3;
        private int gpuTextOffsetX = 12;
        private int gpuTextOffsetY = 12;
        /// <summary>
        /// These stay at -1 until SetGpuMetrics supplies readings; they are passed unchanged to the
        /// text layout's Render.
        /// </summary>
        private int gpuPowerWatts = -1;
        private int gpuTemperatureCelsius = -1;
        /// <summary>
        /// Holds the result of the most recent AlphaWindow.Present call and is false until a frame
        /// has been presented.
        /// </summary>
        internal bool LastPresentationSucceeded { get; private set; }
        private int vramPercent;
        private int ramPercent;
        private Color vramColor = Color.FromArgb(255, 47, 52);
        private Color ramColor = Color.FromArgb(255, 255, 0);
        private Color gpuColor = Color.FromArgb(245, 190, 85);
        /// <summary>
        /// Whole-window alpha. SetOpacityPercent keeps it between 26 and 255.
        /// </summary>
        private byte overlayAlpha = 255;
        private bool anchorLeft = false;
        /// <summary>
        /// True while a render callback is waiting on the message queue, so repeated RequestRender
        /// calls collapse into one frame.
        /// </summary>
        private bool renderQueued;
        /// <summary>
        /// The text layout and the rendered text bitmap are cached under string keys built from
        /// every input that affects them. A key mismatch rebuilds the object and disposes the old
        /// one.
        /// </summary>
        private OverlayMetricLayout? metricLayout;
        private string? metricLayoutKey;
        private Bitmap? cachedText;
        private string? cachedTextKey;

        public OverlayIndicatorForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            // Assumes a primary screen exists at construction; this call sets the first scale and
            // layout.
            UpdateDisplayBounds(Screen.PrimaryScreen!.Bounds);
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                // Starts from the base parameters and ORs in extra extended-style bits, so any
                // styles the base form already requests are kept.
                CreateParams p = base.CreateParams;
                p.ExStyle |= 0x00080000;
                p.ExStyle |= 0x00000020;
                p.ExStyle |= 0x00000080;
                p.ExStyle |= 0x08000000;
                return p;
            }
        }

        public void SetUsage(int vram, int ram)
        {
            // Both values are clamped to 0..100, and nothing is rendered when neither changed, so
            // polling with unchanged values costs nothing.
            int nextVram = ClampPercent(vram);
            int nextRam = ClampPercent(ram);
            if (vramPercent == nextVram && ramPercent == nextRam) return;
            vramPercent = nextVram;
            ramPercent = nextRam;
            RequestRender();
        }

        public void SetGeometry(int thickness, int length)
        {
            // Unscaled limits: thickness 1..40 and length 50..3000; RecalculateLayout applies the
            // display scale afterwards.
            barThickness = Math.Max(1, Math.Min(40, thickness));
            maximumLength = Math.Max(50, Math.Min(3000, length));
            RecalculateLayout();
        }

        internal static double ScaleForDisplay(Size size)
        {
            // The scale is the shorter side divided by 1080, kept within 1..4. For example,
            // 2560x1440 gives 1440/1080 ≈ 1.333, while 1920x1080 or anything smaller gives 1.0.
            return Math.Max(1.0, Math.Min(4.0, Math.Min(size.Width, size.Height) / 1080.0));
        }

        private int ScalePixels(int value)
        {
            // Halves round away from zero, so 3 at scale 1.5 is 4.5 and becomes 5.
            return (int)Math.Round(value * ResolutionScale, MidpointRounding.AwayFromZero);
        }

        internal void RefreshDisplayBounds()
        {
            Screen? primary = Screen.PrimaryScreen;
            if (primary != null) UpdateDisplayBounds(primary.Bounds);
        }

        internal void UpdateDisplayBounds(Rectangle bounds)
        {
            // Empty or unchanged bounds are ignored, so calling this on every display change only
            // triggers a relayout when the rectangle really differs.
            if (bounds.Width <= 0 || bounds.Height <= 0 || bounds == displayBounds) return;
            displayBounds = bounds;
            ResolutionScale = ScaleForDisplay(bounds.Size);
            RecalculateLayout();
        }

        private void RecalculateLayout()
        {
            if (displayBounds.Width <= 0 || displayBounds.Height <= 0) return;
            int shortSide = Math.Min(displayBounds.Width, displayBounds.Height);
            // Thickness, gap and bar length must fit together in the shorter screen side, so the
            // length is cut to whatever remains and kept at least 1. At scale 1 with the defaults,
            // this gives thickness 3, gap 14, length 150 and a bar extent of 167.
            renderBarThickness = Math.Min(shortSide, ScalePixels(barThickness));
            renderMarkerGap = ScalePixels(MarkerGap);
            renderLength = Math.Max(1, Math.Min(ScalePixels(maximumLength), shortSide - renderMarkerGap - renderBarThickness));
            renderTextSize = ScalePixels(gpuTextSize);
            Size textExtent = MeasureGpuTextExtent();
            // Text offsets shrink as needed so the measured text still fits on screen.
            renderOffsetX = Math.Min(ScalePixels(gpuTextOffsetX), Math.Max(0, displayBounds.Width - textExtent.Width));
            renderOffsetY = Math.Min(ScalePixels(gpuTextOffsetY), Math.Max(0, displayBounds.Height - textExtent.Height));
            int barExtent = renderLength + renderMarkerGap + renderBarThickness;
            // An empty text extent contributes nothing, so the form only covers the bars.
            // Otherwise the form grows to include the offset plus the text size, capped at the
            // screen size.
            int textWidth = textExtent.IsEmpty ? 0 : renderOffsetX + textExtent.Width;
            int textHeight = textExtent.IsEmpty ? 0 : renderOffsetY + textExtent.Height;
            ClientSize = new Size(
                Math.Min(displayBounds.Width, Math.Max(barExtent, textWidth)),
                Math.Min(displayBounds.Height, Math.Max(barExtent, textHeight)));
            // Location is recomputed after resizing because right anchoring depends on Width.
            UpdateLocation(displayBounds);
            RequestRender();
        }

        public void SetColors(Color gpu, Color ram)
        {
            // The first colour drives both the VRAM bar and the GPU metric text.
            vramColor = gpu;
            ramColor = ram;
            gpuColor = gpu;
            RequestRender();
        }

        public void SetGpuTextOptions(bool showPower, bool showTemperature, int textSize, int rotationDegrees, int textSpacing, int offsetX, int offsetY)
        {
            showGpuPowerText = showPower;
            showGpuTemperatureText = showTemperature;
            gpuTextSize = Math.Max(8, Math.Min(72, textSize));
            // Any angle, including a negative one, is folded into 0..359, and only 90 or 270 are
            // kept. For example, -90 becomes 270, while 45 and 180 become 0.
            int normalized = ((rotationDegrees % 360) + 360) % 360;
            gpuTextRotationDegrees = normalized == 90 || normalized == 270 ? normalized : 0;
            gpuTextSpacing = Math.Max(-20, Math.Min(20, textSpacing));
            gpuTextOffsetX = Math.Max(0, Math.Min(3000, offsetX));
            gpuTextOffsetY = Math.Max(0, Math.Min(3000, offsetY));
            RecalculateLayout();
        }

        public void SetGpuMetrics(int powerWatts, int temperatureCelsius)
        {
            // New readings are always stored, but a render is only requested when some text is
            // shown.
            if (gpuPowerWatts == powerWatts && gpuTemperatureCelsius == temperatureCelsius) return;
            gpuPowerWatts = powerWatts;
            gpuTemperatureCelsius = temperatureCelsius;
            if (showGpuPowerText || showGpuTemperatureText) RequestRender();
        }

        private Size MeasureGpuTextExtent()
        {
            // The key covers every argument passed to the layout constructor. Rotation is left out
            // because it is passed to SizeAtRotation on each call.
            string key = renderTextSize + "|" + showGpuPowerText + "|" + showGpuTemperatureText
                + "|" + gpuTextSpacing;
            if (metricLayout == null || metricLayoutKey != key)
            {
                // The replacement is built before the old layout is disposed, so if the
                // constructor throws, the previous layout stays in place.
                OverlayMetricLayout replacement = new OverlayMetricLayout(
                    renderTextSize, showGpuPowerText, showGpuTemperatureText, gpuTextSpacing);
                metricLayout?.Dispose();
                metricLayout = replacement;
                metricLayoutKey = key;
            }
            return metricLayout.SizeAtRotation(gpuTextRotationDegrees);
        }

        public void SetOpacityPercent(int opacityPercent)
        {
            // The opacity is clamped to 10..100 percent and then mapped onto 0..255. For example,
            // 50 gives 127.5, which Math.Round rounds to the even value 128.
            overlayAlpha = (byte)Math.Round((Math.Max(10, Math.Min(100, opacityPercent)) * 255.0) / 100.0);
            RequestRender();
        }

        public void SetAnchorLeft(bool left)
        {
            anchorLeft = left;
            UpdateLocation(displayBounds);
            RequestRender();
        }

        public void SetBehindFullscreen(bool behind)
        {
            // Going behind clears TopMost and moves the window to the bottom of the z-order.
            TopMost = !behind;
            if (behind) SendToBack();
        }

        private void UpdateLocation(Rectangle screen)
        {
            // With right anchoring, the form's right edge sits on the screen's right edge. The
            // form always sits on the top edge.
            int x = anchorLeft ? screen.Left : screen.Right - Width;
            Location = new Point(x, screen.Top);
        }

        internal Bitmap RenderFrame()
        {
            // A premultiplied 32-bit ARGB bitmap is cleared to transparent. Its size is kept at
            // least 1x1 so a zero client size does not fail.
            Bitmap bitmap = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            { graphics.Clear(Color.Transparent); DrawOverlay(graphics); }
            return bitmap;
        }

        private void DrawOverlay(Graphics graphics)
        {
            // X position of the vertical RAM column: 0 when left-anchored, otherwise the last
            // renderBarThickness pixels of the form.
            int rightAnchor = anchorLeft ? 0 : ClientSize.Width - renderBarThickness;
            // Bar lengths are proportional to the percentages. With renderLength 150 and 40
            // percent, the VRAM bar gets 60 pixels.
            int vramLength = (int)Math.Round(renderLength * vramPercent / 100.0);
            int ramLength = (int)Math.Round(renderLength * ramPercent / 100.0);
            using (Brush vramBrush = new SolidBrush(vramColor))
            using (Brush ramBrush = new SolidBrush(ramColor))
            {
                // When both bars show, they share the corner square. Each length is raised to at
                // least the thickness, the straight parts start past the corner, and the corner is
                // split diagonally into a VRAM triangle and a RAM triangle.
                if (vramLength > 0 && ramLength > 0)
                {
                    vramLength = Math.Max(renderBarThickness, vramLength);
                    ramLength = Math.Max(renderBarThickness, ramLength);
                    if (anchorLeft)
                    { if (vramLength > renderBarThickness) graphics.FillRectangle(vramBrush, renderBarThickness, 0, vramLength - renderBarThickness, renderBarThickness); }
                    else { int vramStart = ClientSize.Width - vramLength; if (rightAnchor > vramStart) graphics.FillRectangle(vramBrush, vramStart, 0, rightAnchor - vramStart, renderBarThickness); }
                    if (ramLength > renderBarThickness) graphics.FillRectangle(ramBrush, rightAnchor, renderBarThickness, renderBarThickness, ramLength - renderBarThickness);
                    if (anchorLeft) { graphics.FillPolygon(vramBrush, new[] { new Point(0, 0), new Point(renderBarThickness, 0), new Point(renderBarThickness, renderBarThickness) }); graphics.FillPolygon(ramBrush, new[] { new Point(0, 0), new Point(renderBarThickness, renderBarThickness), new Point(0, renderBarThickness) }); }
                    else { graphics.FillPolygon(vramBrush, new[] { new Point(rightAnchor, 0), new Point(ClientSize.Width, 0), new Point(rightAnchor, renderBarThickness) }); graphics.FillPolygon(ramBrush, new[] { new Point(ClientSize.Width, 0), new Point(ClientSize.Width, renderBarThickness), new Point(rightAnchor, renderBarThickness) }); }
                }
                else if (vramLength > 0) graphics.FillRectangle(vramBrush, anchorLeft ? 0 : ClientSize.Width - vramLength, 0, vramLength, renderBarThickness);
                else if (ramLength > 0) graphics.FillRectangle(ramBrush, rightAnchor, 0, renderBarThickness, ramLength);
                // Marker squares sit one gap past full length on each bar, marking where 100
                // percent ends. They are drawn whatever the usage.
                graphics.FillRectangle(vramBrush, anchorLeft ? renderLength + renderMarkerGap : ClientSize.Width - renderLength - renderMarkerGap - renderBarThickness, 0, renderBarThickness, renderBarThickness);
                graphics.FillRectangle(ramBrush, rightAnchor, renderLength + renderMarkerGap, renderBarThickness, renderBarThickness);
            }
            DrawGpuMetricText(graphics);
        }

        private void DrawGpuMetricText(Graphics graphics)
        {
            if (!showGpuPowerText && !showGpuTemperatureText) return;
            // Readings, colour and rotation are added to the layout key, so the text is only
            // re-rendered when its visible content changes.
            string textKey = gpuPowerWatts + "|" + gpuTemperatureCelsius + "|" + metricLayoutKey + "|" + gpuColor.ToArgb() + "|" + gpuTextRotationDegrees;
            if (cachedText == null || cachedTextKey != textKey)
            {
                // Relies on MeasureGpuTextExtent having built a layout during RecalculateLayout.
                Bitmap rendered = metricLayout!.Render(
                    gpuPowerWatts, gpuTemperatureCelsius, gpuColor, gpuTextRotationDegrees);
                cachedText?.Dispose();
                cachedText = rendered;
                cachedTextKey = textKey;
            }
            // Right-anchored text is placed back from the right edge by the offset plus the bitmap
            // width.
            int textX = anchorLeft ? renderOffsetX : ClientSize.Width - renderOffsetX - cachedText.Width;
            graphics.DrawImageUnscaled(cachedText, textX, renderOffsetY);
        }

        private void RequestRender()
        {
            // Skips when a render is already queued or the window cannot take BeginInvoke yet.
            // OnHandleCreated and OnShown cover the first frame.
            if (renderQueued || !IsHandleCreated || !Visible || IsDisposed) return;
            renderQueued = true;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before presenting, so changes made during presentation
                    // queue a fresh frame.
                    renderQueued = false;
                    if (Visible && !IsDisposed) PresentOverlay();
                }));
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke can throw if the handle goes away between the check and the call.
                // Clearing the flag lets later requests try again.
                renderQueued = false;
            }
        }

        private void PresentOverlay()
        {
            if (!IsHandleCreated || IsDisposed) return;
            // The frame is disposed once Present returns; only the success flag is kept.
            using (Bitmap bitmap = RenderFrame())
                LastPresentationSucceeded = AlphaWindow.Present(Handle, bitmap, Location, overlayAlpha);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Presents directly because RequestRender returns early while the form is still not
            // visible.
            PresentOverlay();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RequestRender();
        }
        /// <summary>Intentionally blank; a layered window has no client surface to paint.</summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint requests are answered by presenting a whole frame, not by drawing into
            // e.Graphics.
            PresentOverlay();
        }

        protected override void Dispose(bool disposing)
        {
            // The cached layout and text bitmap are only released on managed disposal.
            if (disposing) { metricLayout?.Dispose(); metricLayout = null; }
            if (disposing && cachedText != null) { cachedText.Dispose(); cachedText = null; }
            base.Dispose(disposing);
        }

        private static int ClampPercent(int value)
        {
            if (value < 0) return 0;
            if (value > 100) return 100;
            return value;
        }
    }
}
