/*
 * Renders the overlay indicator off screen to check bar lengths, colours and anchoring from either
 * corner. It also shows the overlay once to check that a frame actually reaches the screen.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace VramMonitorPortable.Tests
{
    public class OverlayTests
    {
        [Fact]
        public void RenderFrameDrawsBothBarsFromTheAnchoredCorner()
        {
            using (var overlay = new OverlayIndicatorForm())
            {
                overlay.UpdateDisplayBounds(new Rectangle(0, 0, 1920, 1080));
                overlay.SetColors(Color.Red, Color.Yellow);
                overlay.SetUsage(40, 60);
                foreach (bool left in new[] { false, true })
                {
                    overlay.SetAnchorLeft(left);
                    using (Bitmap frame = overlay.RenderFrame())
                    {
                        // The frame is a 167 px square at this display size, so the far edge from
                        // either corner is pixel 166.
                        Assert.Equal(new Size(167, 167), frame.Size);
                        // Distances are counted from the anchored corner.
                        Color At(int fromCorner, int y) => frame.GetPixel(left ? fromCorner : 166 - fromCorner, y);
                        int red = Color.Red.ToArgb(), yellow = Color.Yellow.ToArgb();
                        // 40 % of the 150 px bar is 60 px, so pixel 59 from the corner is red and
                        // pixel 61 is transparent. Likewise 60 % RAM gives 90 px down the side.
                        Assert.Equal(new[] { red, 0 }, new[] { At(59, 1).ToArgb(), At(61, 1).A });
                        Assert.Equal(new[] { yellow, 0 }, new[] { At(1, 89).ToArgb(), At(1, 91).A });
                        // The shared corner square: VRAM's triangle along the top, RAM's along the side.
                        Assert.Equal(new[] { red, yellow }, new[] { At(2, 0).ToArgb(), At(0, 2).ToArgb() });
                        // 100 % markers, one gap past the full 150 px.
                        Assert.Equal(new[] { 0, red, yellow }, new[] { At(158, 1).A, At(165, 1).ToArgb(), At(1, 165).ToArgb() });
                    }
                }
            }
        }

        [Fact]
        public void PresentPutsTheFrameOnScreen()
        {
            using (var overlay = new OverlayIndicatorForm())
            {
                overlay.SetUsage(50, 50);
                overlay.Show();
                // Pending messages are pumped so the shown window can paint and present before the
                // flag is read.
                Application.DoEvents();
                Assert.True(overlay.LastPresentationSucceeded);
            }
        }
    }
}
