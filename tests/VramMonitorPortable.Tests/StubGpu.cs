using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

// The stand-in GPU file, Config.ini and the stand-ins' environment are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VramMonitorPortable.Tests
{
    /// <summary>
    /// Writes a stand-in GPU file for the stubs/ libraries: an NVIDIA adapter at PCI 01:00.0 and an
    /// Intel one at 00:02.0, and runs the program's own start.
    /// </summary>
    internal static class StubGpu
    {
        internal const string Nvidia = "NVIDIA GeForce RTX 4070", Intel = "Intel(R) UHD Graphics 770";
        internal const string Sensors = "load=37\npower_mw=85250\ntemperature=61\n";

        internal static void Use(long nvidiaUsage = 3221225472, long intelUsage = 67108864, string nvidiaSensors = Sensors, string more = "")
        {
            string path = Path.Combine(Path.GetTempPath(), "vram-stub-gpu-" + Process.GetCurrentProcess().Id + ".ini");
            File.WriteAllText(path,
                "[adapter]\nname=" + Nvidia + "\ndedicated_memory=12878610432\nluid_high=0\nluid_low=0xF1A3\npci=01:00.0\n"
                + "dedicated_usage=" + nvidiaUsage + "\nnvidia=1\n" + nvidiaSensors
                + "[adapter]\nname=" + Intel + "\ndedicated_memory=134217728\nluid_high=0\nluid_low=0xE2B1\npci=00:02.0\n"
                + "dedicated_usage=" + intelUsage + "\n" + more);
            Environment.SetEnvironmentVariable("VRAM_STUB_GPU_FILE", path);
        }

        /// <summary>
        /// Program.Main with a diagnostic mode, its arguments and a result file; returns that file.
        /// </summary>
        internal static string Run(string mode, params string[] more)
        {
            string output = Path.GetTempFileName();
            var args = new string[more.Length + 2];
            args[0] = mode; args[1] = output; more.CopyTo(args, 2);
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            try { return File.ReadAllText(output); } finally { File.Delete(output); }
        }
    }
}
