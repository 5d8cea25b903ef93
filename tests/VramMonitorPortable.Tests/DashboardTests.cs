/*
 * Drives VramForm through its own controls and entry points, then checks that each change reaches
 * Config.ini, its .bak copy and the overlay's rendered frame. Each test instance runs the same
 * cleanup when built and when disposed: it removes Config.ini, its backup and any directory in its
 * place, and clears OverlayConfiguration.SaveBlocked. That way every test starts from defaults,
 * and RulesTests reuses the same cleanup. Frames from RenderFrame are read pixel by pixel, and a
 * pixel with nonzero alpha counts as drawn.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VramMonitorPortable.Tests
{
    public class DashboardTests : IDisposable
    {
        /// <summary>
        /// Config.ini sits beside the test binary. The field is internal so RulesTests deletes and
        /// writes the very same file.
        /// </summary>
        internal static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini");

        public DashboardTests() { Dispose(); }

        /// <summary>
        /// The directory check comes first because UnreadableConfigIsLeftUntouchedAndSaidWhy leaves
        /// a directory at the config path, and File.Delete would not remove it. File.Delete on a
        /// missing file just returns, so a clean folder passes through.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath);
            File.Delete(ConfigPath);
            File.Delete(ConfigPath + ".bak");
            OverlayConfiguration.SaveBlocked = false;
        }

        /// <summary>
        /// Only the form's direct controls are searched, and Single throws when none or more than
        /// one match, so a nested or duplicated control fails the test.
        /// </summary>
        private static T Find<T>(Control form, Func<T, bool> match) where T : Control
        {
            return form.Controls.OfType<T>().Single(match);
        }

        /// <summary>
        /// The frame's background is transparent, so any alpha above zero means something was drawn
        /// at that pixel.
        /// </summary>
        private static bool Lit(Bitmap frame, int x, int y) { return frame.GetPixel(x, y).A != 0; }

        [Fact]
        public void SettingChangeReachesOverlayAndConfigIni()
        {
            using (var form = new VramForm())
            {
                // Fixing a 1920×1080 display gives the overlay a known size and position before
                // anything is rendered.
                form.Overlay.UpdateDisplayBounds(new Rectangle(0, 0, 1920, 1080));
                var thickness = (NumericUpDown)form.Controls.Find("Thickness", true)[0];
                // No save call is made, so changing the control alone must write the file.
                thickness.Value = 7;
                Assert.Contains("Thickness=7", File.ReadAllLines(ConfigPath));
                // Width is the 150 px bar plus 14 plus the thickness: 150 + 14 + 7 = 171.
                using (Bitmap frame = form.Overlay.RenderFrame()) Assert.Equal(150 + 14 + 7, frame.Width);

                Find<ToggleSwitchControl>(form, t => t.Text == "Overlay on left").Checked = true;
                Assert.Contains("OverlayOnLeft=True", File.ReadAllLines(ConfigPath));
                // The save before this one wrote OverlayOnLeft=False, and the .bak keeps that
                // earlier file.
                Assert.Contains("OverlayOnLeft=False", File.ReadAllLines(ConfigPath + ".bak"));
                Assert.Equal(0, form.Overlay.Location.X);
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayAndExitEndsTheProgram()
        {
            var form = new VramForm();
            form.Show();
            form.Close();
            // Closing only hides the form, so it must stay undisposed; that is why no using block
            // wraps it.
            Assert.False(form.IsDisposed || form.Visible);
            form.ExitApplication();
            Assert.True(form.IsDisposed && form.Overlay.IsDisposed);
        }

        [Fact]
        public void UnreadableConfigIsLeftUntouchedAndSaidWhy()
        {
            Directory.CreateDirectory(ConfigPath);
            using (var form = new VramForm())
            {
                Assert.Single(form.Controls.OfType<Label>(), l => l.Text.StartsWith("Config.ini could not be read"));
                ((NumericUpDown)form.Controls.Find("Length", true)[0]).Value = 300;
                Assert.Single(form.Controls.OfType<Label>(), l => l.Text.StartsWith("Settings not saved: Config.ini could not be read"));
                Assert.True(Directory.Exists(ConfigPath));
            }
        }

        [Fact]
        public void RepliesReachTheOverlayAndTheLabel()
        {
            using (var form = new VramForm())
            {
                form.Overlay.UpdateDisplayBounds(new Rectangle(0, 0, 1920, 1080));
                Find<ToggleSwitchControl>(form, t => t.Text == "GPU power text").Checked = true;
                string name = Convert.ToBase64String(Encoding.UTF8.GetBytes(StubGpu.Nvidia));
                string diagnostic = Convert.ToBase64String(Encoding.UTF8.GetBytes("matched by PCI address"));
                // The arguments are the RAM percent, then the VRAM reply, then the telemetry reply
                // with a Base64 diagnostic. The VRAM reply gives 4294967296 used of 10737418240
                // bytes, which is 40 %, plus the Base64 name.
                form.ApplySample(60, "OK|4294967296|10737418240|0|61859|" + name, "OK|37|85.250|61|True|True|False|" + diagnostic);

                // The last flag of the telemetry reply is False, so the 61 is dropped and TMP
                // shows dashes. The 85.250 reading appears as 85W.
                Assert.Equal("GPU 37% BRD 85W TMP --", form.TelemetryText.Text);
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == StubGpu.Nvidia);
                Bitmap withPower;
                using (Bitmap frame = form.Overlay.RenderFrame())
                {
                    // 40 % VRAM is 60 px along the top from the right-hand corner; 60 % RAM is 90 px down.
                    int right = frame.Width - 1;
                    Assert.True(Lit(frame, right - 59, 1) && !Lit(frame, right - 61, 1));
                    Assert.True(Lit(frame, right - 1, 89) && !Lit(frame, right - 1, 91));
                    // Keeps a strip 40 px tall, starting 12 px down and stopping 20 px short of
                    // the right edge, to compare against the frame drawn after the error replies.
                    withPower = frame.Clone(new Rectangle(0, 12, frame.Width - 20, 40), frame.PixelFormat);
                }

                form.ApplySample(60, "ERROR|GPU identity changed; retry required.", "ERROR|No NVML device at PCI address 00:02.0.");
                // Error replies from both workers clear every telemetry figure to dashes.
                Assert.Equal("GPU -- BRD -- TMP --", form.TelemetryText.Text);
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "VRAM: GPU identity changed; retry required.");
                using (withPower)
                using (Bitmap frame = form.Overlay.RenderFrame())
                {
                    int right = frame.Width - 1;
                    // The VRAM bar is gone, while the RAM bar stays because it is fed by the RAM
                    // value of 60 passed again.
                    Assert.True(!Lit(frame, right - 59, 1) && Lit(frame, right - 1, 89));
                    // The power text now reads "--w" instead of "85w".
                    Assert.Contains(Enumerable.Range(0, withPower.Width), x => Enumerable.Range(0, 40).Any(y => Lit(withPower, x, y) != Lit(frame, x, y + 12)));
                }
            }
        }
    }
}
