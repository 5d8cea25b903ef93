/*
 * Checks the rules the monitor rests on: parsing and clamping of Config.ini, save backups and the
 * save block, and PCI bus id parsing. It also covers GPU name matching, telemetry device
 * selection, usage validation, metric text limits, overlay rotation and scale, the toggle switch
 * and the diagnostics log. Config.ini is cleaned through DashboardTests' Dispose before and after
 * each test, so both classes share one file and one cleanup. Some tests reach protected or private
 * members through reflection. The telemetry test calls Reset in a finally block, so it runs even
 * when an assertion fails.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace VramMonitorPortable.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on.
    /// </summary>
    public class RulesTests : IDisposable
    {
        private static readonly string ConfigPath = DashboardTests.ConfigPath;

        public RulesTests() { Dispose(); }

        /// <summary>
        /// A throwaway DashboardTests instance cleans up in its constructor and again in Dispose.
        /// </summary>
        public void Dispose() { new DashboardTests().Dispose(); }

        [Fact]
        public void ConfigurationLoadClampsRoundsSnapsAndKeepsEarlierValues()
        {
            File.WriteAllLines(ConfigPath, new[] {
                "[Overlay]", "; comment", "Enabled=false", "UpdateIntervalSeconds=2.5", "Thickness=99", "Length=10",
                "OverlayOpacityPercent=abc", "GpuTextSize=30", "GpuTextSize=huge", "GpuTextRotationDegrees=-90",
                "GpuTextRotated=true", "GpuTextSpacing=-50", "GpuTextOffsetX=5000", "GpuTextOffsetY=a=b",
                "RamColor=#F5BE55", "GpuColor=12345" });
            OverlayConfiguration config = OverlayConfiguration.Load();
            // Thickness 99 clamps to 40, Length 10 rises to 50, Spacing -50 becomes -20 and
            // OffsetX 5000 becomes 3000. Unparsable abc, huge and a=b leave 100, the earlier 30
            // and 12. 2.5 rounds to 2. GpuTextRotated=true after -90 gives 90, so the later key
            // wins.
            Assert.Equal(new object[] { false, 2m, 40, 50, 100, 30, 90, -20, 3000, 12 }, new object[] {
                config.Enabled, config.UpdateIntervalSeconds, config.Thickness, config.Length, config.OverlayOpacityPercent,
                config.GpuTextSize, config.GpuTextRotationDegrees, config.GpuTextSpacing, config.GpuTextOffsetX, config.GpuTextOffsetY });
            Assert.Equal(Color.FromArgb(245, 190, 85), config.RamColor);
            // 12345 is not taken as a colour, and GpuColor ends up equal to the RamColor value.
            Assert.Equal(Color.FromArgb(245, 190, 85), config.GpuColor);

            File.WriteAllLines(ConfigPath, new[] { "UpdateIntervalSeconds=3.5", "GpuTextRotationDegrees=200", "GpuTextRotated=false", "GpuTextRotationDegrees=-90" });
            config = OverlayConfiguration.Load();
            // 3.5 rounds to 4 where 2.5 gave 2, so halves go to the even number. A -90 after
            // GpuTextRotated=false wraps to 270.
            Assert.Equal(new object[] { 4m, 270 }, new object[] { config.UpdateIntervalSeconds, config.GpuTextRotationDegrees });
            File.WriteAllLines(ConfigPath, new[] { "GpuTextRotationDegrees=200" });
            // A lone 200 is not taken as a quarter turn and yields 0.
            Assert.Equal(0, OverlayConfiguration.Load().GpuTextRotationDegrees);
        }

        [Fact]
        public void ConfigurationSaveRoundTripsKeepsBackupAndRefusesWhenBlocked()
        {
            OverlayConfiguration config = OverlayConfiguration.Load();
            config.LightMode = true; config.GpuTextOffsetY = 40; config.GpuColor = Color.FromArgb(1, 2, 3);
            config.Save();
            OverlayConfiguration loaded = OverlayConfiguration.Load();
            Assert.Equal(new object[] { true, 40, Color.FromArgb(1, 2, 3) }, new object[] { loaded.LightMode, loaded.GpuTextOffsetY, loaded.GpuColor });
            string first = File.ReadAllText(ConfigPath);
            loaded.Length = 700;
            loaded.Save();
            // Each save keeps the previous Config.ini as .bak before writing the new one.
            Assert.Equal(first, File.ReadAllText(ConfigPath + ".bak"));
            Assert.Contains("Length=700", File.ReadAllLines(ConfigPath));

            OverlayConfiguration.SaveBlocked = true;
            loaded.Length = 800;
            // With SaveBlocked set, Save throws IOException and the file still holds the earlier
            // 700.
            Assert.Throws<IOException>(() => loaded.Save());
            Assert.Contains("Length=700", File.ReadAllLines(ConfigPath));
        }

        [Fact]
        public void PciAddressParsesNvmlBusIdsFormatsAndMatches()
        {
            // NVML bus ids are domain:bus:device.function in hex, and ToString drops the domain.
            GpuPciAddress address = GpuPciAddress.ParseNvml("00000000:01:00.0");
            Assert.Equal("01:00.0", address.ToString());
            Assert.Equal("1F:1F.7", GpuPciAddress.ParseNvml("0000000A:1f:1F.7").ToString());
            // Rejected in order: null, empty, no domain, a non-hex domain, a missing function, a
            // three-digit bus, device 20, function 8 and a non-hex device.
            foreach (string bad in new[] { null, "", "01:00.0", "x:01:00.0", "0:01:00", "0:100:00.0", "0:01:20.0", "0:01:00.8", "0:01:zz.0" })
                Assert.Null(GpuPciAddress.ParseNvml(bad));
            // Matches compares bus, device and function, and gives false for null.
            Assert.True(address.Matches(new GpuPciAddress(1, 0, 0)));
            Assert.False(address.Matches(new GpuPciAddress(1, 0, 1)));
            Assert.False(address.Matches(null));
        }

        [Fact]
        public void GpuNamesNormalizeAndUniquenessFollows()
        {
            // Normalizing drops a leading NVIDIA word, collapses whitespace and uppercases the
            // rest; a lone NVIDIA is kept.
            Assert.Equal("GEFORCE RTX 4070", GpuTelemetryProvider.NormalizeGpuName("  NVIDIA  GeForce\tRTX 4070 "));
            Assert.Equal("GEFORCE RTX 4070", GpuTelemetryProvider.NormalizeGpuName("geforce rtx 4070"));
            Assert.Equal("NVIDIA", GpuTelemetryProvider.NormalizeGpuName("nvidia"));
            var nvidia = new VramAdapterInfo("NVIDIA GeForce RTX 4070", 1, 1, 0);
            var twin = new VramAdapterInfo("GeForce  RTX 4070", 1, 2, 0);
            var intel = new VramAdapterInfo("Intel(R) UHD Graphics 770", 1, 3, 0);
            // twin normalizes to the same name as nvidia, so nvidia is not unique, while intel is.
            Assert.False(MonitorWorker.HasUniqueName(new[] { nvidia, twin, intel }, nvidia));
            Assert.True(MonitorWorker.HasUniqueName(new[] { nvidia, twin, intel }, intel));
        }

        [Fact]
        public void TelemetryProviderTakesPciAddressFirstAndNameOnlyWhenUnique()
        {
            GpuTelemetryReading reading;
            string error;
            try
            {
                StubGpu.Use();
                // LUID 0x9999 is no adapter, so its PCI address can't be had.
                Assert.True(GpuTelemetryProvider.TryRead(new VramAdapterInfo(StubGpu.Nvidia, 1, 0x9999, 0), true, out reading, out error));
                Assert.EndsWith("matched by name.", reading.Diagnostic);
                Assert.False(GpuTelemetryProvider.TryRead(new VramAdapterInfo(StubGpu.Nvidia, 1, 0x9999, 0), false, out reading, out error));
                Assert.Contains("is unavailable and its name is not unique", error);
                // The Intel adapter's LUID leads to PCI 00:02.0, whatever the name says.
                Assert.False(GpuTelemetryProvider.TryRead(new VramAdapterInfo(StubGpu.Nvidia, 1, 0xE2B1, 0), true, out reading, out error));
                Assert.Equal("No NVML device at PCI address 00:02.0.", error);

                StubGpu.Use(nvidiaSensors: "temperature=61\n");
                Assert.True(GpuTelemetryProvider.TryRead(StubGpu.Nvidia, out reading, out error));
                // Only temperature is in the stub, so the other sensors read as absent with zero
                // values. The read still succeeds because one sensor was found.
                Assert.Equal(new object[] { false, 0, false, 0.0, true, 61 }, new object[] {
                    reading.HasUtilization, reading.UtilizationPercent, reading.HasBoardPower, reading.BoardPowerWatts, reading.HasTemperature, reading.TemperatureCelsius });
                StubGpu.Use(nvidiaSensors: "");
                Assert.False(GpuTelemetryProvider.TryRead(StubGpu.Nvidia, out reading, out error));
                Assert.Equal("No NVML sensor could be read on " + StubGpu.Nvidia + ".", error);
                // A second adapter with the same name makes name matching ambiguous, so the read
                // fails.
                StubGpu.Use(more: "[adapter]\nname=GeForce RTX 4070\nluid_low=0x77\npci=02:00.0\nnvidia=1\n" + StubGpu.Sensors);
                Assert.False(GpuTelemetryProvider.TryRead(StubGpu.Nvidia, out reading, out error));
                Assert.StartsWith("2 NVML devices named", error);
            }
            finally { GpuTelemetryProvider.Reset(); }
        }

        [Fact]
        public void OnlyAValidLargestUsagePasses()
        {
            foreach (double bad in new[] { -1, double.NaN, double.PositiveInfinity })
                Assert.Throws<IOException>(() => VramCounter.RequireValidUsage(bad));
            Assert.Equal(5, VramCounter.RequireValidUsage(5.4));
        }

        [Fact]
        public void MetricValuesOutOfRangeShowDashes()
        {
            using (var layout = new OverlayMetricLayout(16, true, true, 3))
            using (Bitmap dashes = layout.Render(-1, -1, Color.White, 0))
            using (Bitmap tooWide = layout.Render(10000, 1000, Color.White, 0))
            using (Bitmap widest = layout.Render(9999, 999, Color.White, 0))
            {
                // 10000 and 1000 are too wide and draw the same dashes as -1, while 9999 and 999
                // still draw something different.
                Assert.True(SamePixels(dashes, tooWide));
                Assert.False(SamePixels(dashes, widest));
            }
        }

        /// <summary>
        /// Returns true only when every pixel across a's area agrees and the sizes match.
        /// </summary>
        private static bool SamePixels(Bitmap a, Bitmap b)
        {
            for (int x = 0; x < a.Width; x++)
                for (int y = 0; y < a.Height; y++)
                    if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
            return a.Size == b.Size;
        }

        [Fact]
        public void TextRotationKeepsQuarterTurnsAndScaleFollowsTheShortSide()
        {
            using (var overlay = new OverlayIndicatorForm())
            {
                overlay.UpdateDisplayBounds(new Rectangle(0, 0, 1920, 1080));
                overlay.SetGeometry(3, 50);
                // Sets the rotation and returns the client size it produces.
                Func<int, Size> sizeAt = rotation => { overlay.SetGpuTextOptions(true, true, 40, rotation, 3, 0, 0); return overlay.ClientSize; };
                Size upright = sizeAt(0), turned = sizeAt(90);
                // A quarter turn swaps width and height. 450 and -90 act as 90, and 180 acts as 0.
                Assert.Equal(new Size(upright.Height, upright.Width), turned);
                Assert.Equal(new[] { turned, turned, upright }, new[] { sizeAt(450), sizeAt(-90), sizeAt(180) });
            }
            // Scale follows the display's short side: 2160 gives 2, 768 still gives 1, and 8000
            // stops at 4.
            Assert.Equal(new[] { 2.0, 1.0, 4.0 }, new[] {
                OverlayIndicatorForm.ScaleForDisplay(new Size(3840, 2160)), OverlayIndicatorForm.ScaleForDisplay(new Size(1366, 768)),
                OverlayIndicatorForm.ScaleForDisplay(new Size(10000, 8000)) });
        }

        [Fact]
        public void ToggleSwitchTogglesOnClickAndSpaceAndReportsOnlyChanges()
        {
            using (var toggle = new ToggleSwitchControl())
            {
                int changes = 0;
                toggle.CheckedChanged += delegate { changes++; };
                // OnClick and OnKeyDown are protected, so they are reached through reflection.
                Action<string, object> call = (name, e) => typeof(ToggleSwitchControl)
                    .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(toggle, new[] { e });
                call("OnClick", EventArgs.Empty);
                Assert.Equal(new object[] { true, 1 }, new object[] { toggle.Checked, changes });
                // Space turns the toggle off, which is the second change. Enter does nothing, and
                // setting false when it is already false raises no event.
                call("OnKeyDown", new KeyEventArgs(Keys.Space));
                call("OnKeyDown", new KeyEventArgs(Keys.Enter));
                toggle.Checked = false;
                Assert.Equal(new object[] { false, 2 }, new object[] { toggle.Checked, changes });
            }
        }

        [Fact]
        public void DiagnosticsRecordSkipsARepeat()
        {
            // nextWriteUtc is set to DateTime.MinValue so Record is not held back by its time
            // gate.
            FieldInfo nextWrite = typeof(TelemetryDiagnostics).GetField("nextWriteUtc", BindingFlags.NonPublic | BindingFlags.Static);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GPU-diagnostics.txt");
            nextWrite.SetValue(null, DateTime.MinValue);
            TelemetryDiagnostics.Record("first detail");
            Assert.Contains("first detail", File.ReadAllText(file));
            File.Delete(file);
            nextWrite.SetValue(null, DateTime.MinValue);
            // Even with the gate open, a detail matching the last one recorded is not written.
            TelemetryDiagnostics.Record("first detail");
            Assert.False(File.Exists(file));
            // A different detail is written without the gate being reopened.
            TelemetryDiagnostics.Record("second detail");
            Assert.Contains("second detail", File.ReadAllText(file));
        }
    }
}
