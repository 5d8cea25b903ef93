/*
 * Runs the program's command-line test modes against StubGpu and checks their pipe-separated
 * replies.
 */
using System.IO;
using Xunit;

namespace VramMonitorPortable.Tests
{
    public class DiagnosticModeTests
    {
        [Fact]
        public void CapacityTestSumsTheHardwareAdapters()
        {
            // The extra adapter is flagged as software, so its 1000 bytes are left out. The sum
            // covers only the two hardware adapters' dedicated memory, 12878610432 + 134217728.
            StubGpu.Use(more: "[adapter]\nname=Microsoft Basic Render Driver\ndedicated_memory=1000\nluid_low=0x99\nsoftware=1\n");
            Assert.Equal("OK|" + (12878610432 + 134217728), StubGpu.Run("--capacity-test"));

            // Rewriting the stub file with no [adapter] section leaves no hardware adapter to
            // count.
            File.WriteAllText(System.Environment.GetEnvironmentVariable("VRAM_STUB_GPU_FILE"), "notification_state=5\n");
            Assert.Equal("ERROR|No hardware GPU adapter was found.", StubGpu.Run("--capacity-test"));
        }

        [Fact]
        public void GpuTestMarksTheMostUsedAdapterActive()
        {
            StubGpu.Use(nvidiaUsage: 3000, intelUsage: 2000);
            // Lines keep the same adapter order; only the ACTIVE and ADAPTER tags follow whichever
            // usage is larger. Carriage returns are stripped so line endings don't matter.
            Assert.Equal("ACTIVE|" + StubGpu.Nvidia + "|0x00000000|0x0000F1A3\nADAPTER|" + StubGpu.Intel + "|0x00000000|0x0000E2B1\n",
                StubGpu.Run("--gpu-test").Replace("\r", ""));

            StubGpu.Use(nvidiaUsage: 2000, intelUsage: 3000);
            Assert.Equal("ADAPTER|" + StubGpu.Nvidia + "|0x00000000|0x0000F1A3\nACTIVE|" + StubGpu.Intel + "|0x00000000|0x0000E2B1\n",
                StubGpu.Run("--gpu-test").Replace("\r", ""));
        }

        [Fact]
        public void TelemetryTestReadsTheNamedGpu()
        {
            StubGpu.Use();
            // Case, extra spaces and a leading NVIDIA word are ignored when matching the name.
            Assert.Equal("OK|37|85.250|61|True|True|True", StubGpu.Run("--telemetry-test", "  nvidia geforce   RTX 4070 "));
            Assert.Equal("ERROR|0 NVML devices named GeForce GTX 1080; exactly one is needed.", StubGpu.Run("--telemetry-test", "GeForce GTX 1080"));
        }
    }
}
