/*
 * Runs MonitorWorker.Run on its own thread as the client of a named pipe that the test serves, as
 * the dashboard does. Each request is one line and each reply is one line. Replies are
 * pipe-separated, with names and diagnostics carried as Base64 UTF-8.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Xunit;

namespace VramMonitorPortable.Tests
{
    /// <summary>
    /// MonitorWorker.Run against a pipe the test serves, as the dashboard's MonitorWorkerClient does.
    /// </summary>
    public class WorkerTests
    {
        private static void Serve(string kind, Action<Func<string, string>> talk)
        {
            // A fresh GUID in the name keeps repeated runs off each other's pipe.
            string name = "vram-test-" + Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var worker = new Thread(() => MonitorWorker.Run(kind, name));
                worker.Start();
                pipe.WaitForConnection();
                // UTF-8 without a byte order mark keeps extra bytes off the first line in either
                // direction.
                var reader = new StreamReader(pipe, new UTF8Encoding(false));
                // AutoFlush sends each request before the following read waits for the reply.
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                talk(request => { writer.WriteLine(request); return reader.ReadLine(); });
                // Closing the pipe before Join is what lets Run return; the using block would only
                // close it after the five-second wait.
                pipe.Dispose();
                Assert.True(worker.Join(5000));
            }
        }

        private static string Decode(string base64) { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }

        [Fact]
        public void VramWorkerAnswersWithTheActiveAdapter()
        {
            StubGpu.Use(nvidiaUsage: 3221225472, intelUsage: 67108864);
            Serve("vram", ask =>
            {
                // The fields are usage, dedicated capacity, LUID high and low, and the Base64
                // name. The adapter with the larger usage is the one that answers.
                Assert.Equal("OK|3221225472|12878610432|0|61859|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(StubGpu.Nvidia)), ask("vram"));
                StubGpu.Use(nvidiaUsage: 0, intelUsage: 67108864);
                // With Nvidia idle, the Intel adapter, LUID low 58033, takes over with its
                // 134217728 bytes.
                Assert.StartsWith("OK|67108864|134217728|0|58033|", ask("vram"));
            });
        }

        [Fact]
        public void TelemetryWorkerMatchesByPciAddressAndGoesOnAfterErrors()
        {
            StubGpu.Use();
            Serve("telemetry", ask =>
            {
                // Requests give the LUID as high|low, and 61859 is the Nvidia adapter's low part.
                string[] reply = ask("0|61859").Split('|');
                Assert.Equal("OK|37|85.250|61|True|True|True", string.Join("|", reply, 0, 7));
                Assert.Contains("NVML device " + StubGpu.Nvidia + " (bus id 00000000:01:00.0) matched by PCI address 01:00.0.", Decode(reply[7]));
                // Errors from the wrong device, a malformed LUID or an unknown LUID don't stop the
                // worker, as the final request shows.
                Assert.Contains("No NVML device at PCI address 00:02.0.", ask("0|58033"));
                Assert.StartsWith("ERROR|", ask("not a luid"));
                Assert.StartsWith("ERROR|", ask("0|12345"));
                Assert.StartsWith("OK|37|85.250|61|", ask("0|61859"));
            });
        }
    }
}
