/*
 * Runs GPU measurements in a child copy of the executable and draws the resulting numbers as
 * overlay text. MonitorWorkerClient starts that child with a worker kind and a private pipe name,
 * binds it to a kill-on-close job, and trades one request line for one reply line. On any failure
 * it tears the session down, so the next request starts a fresh child. MonitorWorker.Run is the
 * child side: it re-enumerates adapters at most every 30 seconds, matches the adapter by LUID and
 * answers with pipe-separated "OK" fields or a one-line "ERROR". TelemetryDiagnostics throttles
 * diagnostic file writes, and ModernTypography, OverlayMetricLayout and TelemetryLabel turn text
 * into recoloured, optionally rotated bitmaps or a three-column label.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;

namespace VramMonitorPortable {
    /// <summary>
    /// Owns at most one worker process at a time. The worker is started lazily by the first Request
    /// and discarded by Stop after any error, so the next Request launches a new one.
    /// </summary>
    internal sealed class MonitorWorkerClient : IDisposable {
        /// <summary>
        /// Guards the process, job, pipe, stream and connection fields. Pipe I/O itself runs
        /// outside this lock on local copies.
        /// </summary>
        private readonly object gate = new object();
        private readonly string kind;
        private bool disposed;
        private Process process;
        /// <summary>
        /// Native job handle; closing it in Stop ends the worker through the kill-on-close limit
        /// set in Start.
        /// </summary>
        private IntPtr job;
        private NamedPipeServerStream pipe;
        private StreamReader reader;
        private StreamWriter writer;
        /// <summary>
        /// Pending BeginWaitForConnection result; non-null until the first Request after Start has
        /// completed the connection.
        /// </summary>
        private IAsyncResult connection;
        internal MonitorWorkerClient(string kind) { this.kind = kind; }

        /// <summary>
        /// Sends one line and blocks for one reply line. That is the whole protocol, so calls must
        /// not overlap on the same worker. Connection, write and read have separate limits of 3 s,
        /// 1 s and 2.5 s, and every exception path disposes the worker before rethrowing.
        /// </summary>
        internal string Request(string request) {
            try {
                NamedPipeServerStream activePipe; StreamReader activeReader; StreamWriter activeWriter; IAsyncResult pendingConnection;
                lock (gate) {
                    if (disposed) throw new ObjectDisposedException("MonitorWorkerClient");
                    if (process == null) Start();
                    // Takes a snapshot under the lock so the slow waits below do not hold the
                    // gate; a concurrent Stop then only disposes objects this call is already
                    // using.
                    activePipe = pipe; activeReader = reader; activeWriter = writer; pendingConnection = connection;
                }
                if (pendingConnection != null) {
                    using (WaitHandle wait = pendingConnection.AsyncWaitHandle) {
                        // Disposing the wait handle is allowed here because EndWaitForConnection
                        // follows at once.
                        if (!wait.WaitOne(3000)) throw new TimeoutException("Worker connection timed out.");
                        activePipe.EndWaitForConnection(pendingConnection);
                    }
                    // Set only once the client is connected, so each later WriteLineAsync reaches
                    // the worker without an explicit Flush.
                    activeWriter.AutoFlush = true;
                    // Clears the pending connection only if no Stop/Start replaced the pipe
                    // meanwhile, so a newer session's connection is left untouched.
                    lock (gate) { if (ReferenceEquals(pipe, activePipe)) connection = null; }
                }
                Task write = activeWriter.WriteLineAsync(request);
                if (!write.Wait(1000)) throw new TimeoutException("Worker request timed out.");
                Task<string> read = activeReader.ReadLineAsync();
                if (!read.Wait(2500)) throw new TimeoutException("GPU measurement timed out.");
                // A null line means the worker closed its end of the pipe; this is treated like
                // any other failure and triggers Stop in the catch.
                string line = read.Result; if (line == null) throw new IOException("Worker disconnected.");
                return line;
            } catch { lock (gate) Stop(); throw; }
        }

        /// <summary>
        /// Must run under the gate. The pipe and its pending connection are created before the
        /// child exists, so the worker's Connect finds a listening server. The child is created
        /// suspended and placed into the job before its first instruction runs.
        /// </summary>
        private void Start() {
            // A fresh GUID in "N" form gives each session a distinct pipe name, so a stale worker
            // cannot attach to a new session.
            string name = "SystemMonitorOverlay-" + Guid.NewGuid().ToString("N");
            PipeSecurity security = new PipeSecurity();
            // Drops inherited rules, leaving the single rule below: full control for the current
            // user only.
            security.SetAccessRuleProtection(true, false);
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            // maxNumberOfServerInstances is 1, so only one client can connect to this name.
            pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 4096, security);
            reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
            writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true);
            // Started before the child is spawned; Request completes it with EndWaitForConnection.
            connection = pipe.BeginWaitForConnection(null, null);
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new Win32Exception();
            JobLimits limits = new JobLimits();
            // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE: owner crash kills all workers.
            limits.Basic.LimitFlags = 0x00002000;
            if (!SetInformationJobObject(job, 9, ref limits,
                    (uint)Marshal.SizeOf<JobLimits>(limits))) throw new Win32Exception();
            StartupInfo startup = new StartupInfo();
            startup.Size = Marshal.SizeOf<StartupInfo>(startup);
            startup.Flags = 0x00000080;
            const uint NoWindow = 0x08000000;
            // Suspended keeps the child from running any code before AssignProcessToJobObject, so
            // the kill-on-close limit covers it from the start.
            const uint Suspended = 0x00000004;
            string exe = Application.ExecutablePath;
            // The worker receives its kind and pipe name as the two arguments after
            // --monitor-worker; the executable path is quoted so spaces in it survive.
            StringBuilder command = new StringBuilder("\"" + exe + "\" --monitor-worker " + kind + " " + name);
            // A StringBuilder is passed because CreateProcess may write into its command-line
            // buffer; bInheritHandles is false, so the child gets none of this process's handles.
            if (!CreateProcess(exe, command, IntPtr.Zero, IntPtr.Zero, false,
                    NoWindow | Suspended, IntPtr.Zero, Path.GetDirectoryName(exe),
                    ref startup, out ProcessInformation information)) throw new Win32Exception();
            try {
                // If the job cannot take the process, the still-suspended child is terminated so
                // it never runs outside the job.
                if (!AssignProcessToJobObject(job, information.ProcessHandle)) {
                    TerminateProcess(information.ProcessHandle, 1);
                    throw new Win32Exception();
                }
                // Keeps a Process object as the marker that a worker exists; Request checks
                // process == null to decide whether to call Start.
                process = Process.GetProcessById((int)information.ProcessId);
                // ResumeThread returns 0xFFFFFFFF on failure.
                if (ResumeThread(information.ThreadHandle) == uint.MaxValue) throw new Win32Exception();
            } finally {
                // The raw handles from CreateProcess are always closed here; the Process object
                // and the job hold their own handles.
                CloseHandle(information.ThreadHandle); CloseHandle(information.ProcessHandle);
            }
        }

        /// <summary>
        /// Must run under the gate. The job is closed first, which ends the worker. Disposing the
        /// pipe then breaks any pending read or write. The reader and writer were opened with
        /// leaveOpen, so they are simply dropped.
        /// </summary>
        private void Stop() {
            if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
            if (pipe != null) { pipe.Dispose(); pipe = null; }
            // Process.Dispose only releases the handle; termination comes from closing the job
            // above.
            if (process != null) { process.Dispose(); process = null; }
            reader = null; writer = null; connection = null;
        }

        /// <summary>
        /// After this, Request throws ObjectDisposedException instead of starting a new worker.
        /// </summary>
        public void Dispose() { lock (gate) { disposed = true; Stop(); } }

        /// <summary>
        /// Native layouts for the job limit and process-creation calls; field order and sizes must
        /// match the kernel32 structures exactly, because Marshal.SizeOf of these values is passed
        /// as the buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits { public long ProcessTime, JobTime; public uint LimitFlags; public UIntPtr MinimumWorkingSet, MaximumWorkingSet; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass, SchedulingClass; }
        [StructLayout(LayoutKind.Sequential)]
        private struct JobLimits { public BasicLimits Basic; public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo {
            public int Size; public string Reserved, Desktop, Title;
            public uint X, Y, XSize, YSize, XChars, YChars, Fill, Flags;
            public short Show, ReservedSize; public IntPtr ReservedData, Input, Output, Error;
        }
        private struct ProcessInformation { public IntPtr ProcessHandle, ThreadHandle; public uint ProcessId, ThreadId; }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int type, ref JobLimits limits, uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// CharSet.Unicode binds the wide-character CreateProcess so the path and command line keep
        /// non-ASCII characters.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcess(string application, StringBuilder command,
            IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags,
            IntPtr environment, string directory, ref StartupInfo startup,
            out ProcessInformation information);
    }

    /// <summary>
    /// The child-process side of the pipe protocol.
    /// </summary>
    internal static class MonitorWorker {
        /// <summary>
        /// Loops until the parent closes the pipe (ReadLine returns null). A failed request is
        /// answered with an ERROR line and the loop continues. Connect timeouts and pipe I/O
        /// failures end the worker quietly, and the finally block releases the counter and
        /// telemetry state.
        /// </summary>
        internal static void Run(string kind, string name) {
            VramCounter counter = null;
            VramAdapterInfo[] adapters = new VramAdapterInfo[0];
            // MinValue forces adapter enumeration on the first request and again after any error.
            DateTime nextAdapterRefresh = DateTime.MinValue;
            try {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", name,
                    PipeDirection.InOut, PipeOptions.Asynchronous)) {
                    client.Connect(3000);
                    using (StreamReader reader = new StreamReader(client, new UTF8Encoding(false)))
                    using (StreamWriter writer = new StreamWriter(client, new UTF8Encoding(false))) {
                        writer.AutoFlush = true;
                        string line;
                        // Each received line yields exactly one written line, which keeps the
                        // parent's one-request-one-reply reads aligned.
                        while ((line = reader.ReadLine()) != null) {
                            try {
                                // Adapters are re-enumerated at most every 30 seconds. The counter
                                // is discarded alongside, so it is recreated against the new
                                // adapter set.
                                if (DateTime.UtcNow >= nextAdapterRefresh) {
                                    string enumerationError;
                                    if (!VramCapacityProbe.TryGetAdapters(out adapters,
                                            out enumerationError)) throw new IOException(enumerationError);
                                    if (counter != null) { counter.Dispose(); counter = null; }
                                    nextAdapterRefresh = DateTime.UtcNow.AddSeconds(30);
                                }
                                // The vram request text is ignored; the reply is
                                // OK|activeBytes|dedicatedBytes|luidHigh|luidLow|base64(UTF-8
                                // adapter name).
                                if (kind == "vram") {
                                    if (counter == null) counter = new VramCounter();
                                    VramUsageSnapshot usage = counter.ReadUsage();
                                    VramAdapterInfo selected = FindAdapter(adapters,
                                        usage.ActiveLuidHigh, usage.ActiveLuidLow);
                                    // The counter reported a LUID missing from the cached list.
                                    // The thrown error resets nextAdapterRefresh, so the next
                                    // request re-enumerates.
                                    if (selected == null) throw new IOException("GPU identity changed; retry required.");
                                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "OK|{0}|{1}|{2}|{3}|{4}",
                                        usage.ActiveBytes, selected.DedicatedBytes,
                                        selected.LuidHigh, selected.LuidLow,
                                        Convert.ToBase64String(Encoding.UTF8.GetBytes(selected.Name))));
                                } else if (kind == "telemetry") {
                                    // A telemetry request is "luidHigh|luidLow", e.g. "0|52144".
                                    // Malformed input throws from Parse or the index, which is
                                    // answered as an ERROR line.
                                    string[] parts = line.Split('|');
                                    VramAdapterInfo selected = FindAdapter(adapters,
                                        int.Parse(parts[0], CultureInfo.InvariantCulture), uint.Parse(parts[1], CultureInfo.InvariantCulture));
                                    if (selected == null) throw new IOException("GPU identity changed; retry required.");
                                    GpuTelemetryReading reading;
                                    string telemetryError;
                                    // The uniqueness flag tells the provider whether the adapter's
                                    // normalized name alone identifies it among the enumerated
                                    // adapters.
                                    if (!GpuTelemetryProvider.TryRead(selected, HasUniqueName(adapters, selected),
                                            out reading, out telemetryError))
                                        throw new IOException(DescribeAdapters(adapters, selected) + " | " + telemetryError);
                                    // Reply fields: utilization, board watts to three decimals,
                                    // temperature, the three Has flags as True/False, then base64
                                    // of the adapter list plus the diagnostic text. Base64 keeps
                                    // any '|' or line breaks out of the protocol line.
                                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture,
                                        "OK|{0}|{1:F3}|{2}|{3}|{4}|{5}|{6}",
                                        reading.UtilizationPercent, reading.BoardPowerWatts,
                                        reading.TemperatureCelsius, reading.HasUtilization,
                                        reading.HasBoardPower, reading.HasTemperature,
                                        Convert.ToBase64String(Encoding.UTF8.GetBytes(DescribeAdapters(adapters, selected)
                                            + "\r\n" + (reading.Diagnostic ?? "Vendor sensor read completed.")))));
                                } else throw new IOException("Unknown worker kind.");
                            } catch (Exception ex) {
                                // Clears all cached measurement state so the next request starts
                                // from fresh enumeration and a new counter or provider session.
                                if (counter != null) { counter.Dispose(); counter = null; }
                                if (kind == "telemetry") GpuTelemetryProvider.Reset();
                                nextAdapterRefresh = DateTime.MinValue;
                                // Line breaks in the message become spaces so the reply stays a
                                // single protocol line.
                                writer.WriteLine("ERROR|" + ex.Message.Replace('\r', ' ').Replace('\n', ' '));
                            }
                        }
                    }
                }
            } catch (IOException) { } catch (TimeoutException) { } finally {
                if (counter != null) counter.Dispose();
                if (kind == "telemetry") GpuTelemetryProvider.Reset();
            }
        }

        /// <summary>
        /// Matches on both LUID halves; returns null when none match, including for an empty array.
        /// </summary>
        private static VramAdapterInfo FindAdapter(VramAdapterInfo[] adapters, int high, uint low) {
            foreach (VramAdapterInfo adapter in adapters)
                if (adapter.LuidHigh == high && adapter.LuidLow == low) return adapter;
            return null;
        }

        /// <summary>
        /// Compares normalized names, so the selected adapter counts itself. Example: two adapters
        /// whose names normalize to the same string give count 2 and return false.
        /// </summary>
        internal static bool HasUniqueName(VramAdapterInfo[] adapters, VramAdapterInfo selected) {
            int count = 0;
            foreach (VramAdapterInfo adapter in adapters)
                if (GpuTelemetryProvider.NormalizeGpuName(adapter.Name) ==
                    GpuTelemetryProvider.NormalizeGpuName(selected.Name)) count++;
            return count == 1;
        }

        /// <summary>
        /// Produces e.g. "DXGI adapters: selected=A (LUID=0|1234); B (LUID=0|5678); ", marking the
        /// selected entry by reference.
        /// </summary>
        private static string DescribeAdapters(VramAdapterInfo[] adapters, VramAdapterInfo selected) {
            StringBuilder text = new StringBuilder("DXGI adapters: ");
            foreach (VramAdapterInfo adapter in adapters)
                text.AppendFormat("{0}{1} (LUID={2}|{3}); ", ReferenceEquals(adapter, selected) ? "selected=" : "",
                    adapter.Name, adapter.LuidHigh, adapter.LuidLow);
            return text.ToString();
        }
    }

    internal static class TelemetryDiagnostics {
        private static string lastDetail; private static DateTime nextWriteUtc;

        /// <summary>
        /// Overwrites GPU-diagnostics.txt beside the executable. A write is skipped when the detail
        /// equals the last one written or when fewer than 30 seconds have passed since the last
        /// attempt.
        /// </summary>
        internal static void Record(string detail) {
            if (detail == lastDetail || DateTime.UtcNow < nextWriteUtc) return;
            try {
                // Caps the text at 8192 characters.
                if (detail.Length > 8192) detail = detail.Substring(0, 8192);
                File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GPU-diagnostics.txt"),
                    "SYSTEM Monitor Overlay / GPU identity fix 2026-09-30\r\n" +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + detail + "\r\n", new UTF8Encoding(false));
                lastDetail = detail;
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Set after failed writes as well, so a failing disk is retried at most every 30
            // seconds.
            nextWriteUtc = DateTime.UtcNow.AddSeconds(30);
        }
    }

    internal static class ModernTypography {
        internal static Font Create(float size, bool emphasis, GraphicsUnit unit) {
            return new Font(emphasis ? "Segoe UI Semibold" : "Segoe UI", size, FontStyle.Regular, unit);
        }

        /// <summary>
        /// Builds the glyph outline at an em size of pixels with typographic formatting, so the
        /// path holds ink outlines without GDI+ padding. The caller owns and disposes the returned
        /// path.
        /// </summary>
        internal static Drawing2D.GraphicsPath TextPath(string text, int pixels) {
            Drawing2D.GraphicsPath path = new Drawing2D.GraphicsPath();
            using (Font font = Create(pixels, true, GraphicsUnit.Pixel))
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone()) {
                path.AddString(text, font.FontFamily, (int)font.Style, pixels, PointF.Empty, format);
            }
            return path;
        }

        /// <summary>
        /// Same size rule as RenderOverlay: ink bounds rounded up plus a 1-pixel margin on each
        /// side. Example: bounds 30.2 x 12.5 give 33 x 15, or 15 x 33 at rotation 90 or 270.
        /// </summary>
        internal static Size MeasureOverlay(string text, int pixels, int rotation) {
            if (string.IsNullOrEmpty(text)) return Size.Empty;
            using (Drawing2D.GraphicsPath path = TextPath(text, pixels)) {
                RectangleF bounds = path.GetBounds();
                int width = Math.Max(1, (int)Math.Ceiling(bounds.Width) + 2);
                int height = Math.Max(1, (int)Math.Ceiling(bounds.Height) + 2);
                return rotation == 90 || rotation == 270 ? new Size(height, width) : new Size(width, height);
            }
        }

        /// <summary>
        /// Shifts the ink so its top-left corner sits at (1,1) inside the margin that
        /// MeasureOverlay also counts, so the bitmap size matches the measured size.
        /// </summary>
        internal static Bitmap RenderOverlay(string text, int pixels, Color color, int rotation) {
            using (Drawing2D.GraphicsPath path = TextPath(text, pixels)) {
                RectangleF bounds = path.GetBounds();
                int width = Math.Max(1, (int)Math.Ceiling(bounds.Width) + 2);
                int height = Math.Max(1, (int)Math.Ceiling(bounds.Height) + 2);
                using (Drawing2D.Matrix matrix = new Drawing2D.Matrix()) {
                    matrix.Translate(1 - bounds.Left, 1 - bounds.Top);
                    path.Transform(matrix);
                }
                return RenderPath(path, new Size(width, height), color, rotation);
            }
        }

        /// <summary>
        /// Draws the path in white at 4x resolution and downsamples it for antialiasing. The white
        /// fill leaves coverage in the alpha channel, which ApplyGlyphColor turns into the
        /// requested colour. Only rotations 90 and 270 turn the bitmap; any other value leaves it
        /// unrotated.
        /// </summary>
        internal static Bitmap RenderPath(Drawing2D.GraphicsPath path, Size size, Color color, int rotation) {
            int width = size.Width, height = size.Height;
            // Example: a 33 x 15 canvas is drawn on a 132 x 60 surface, and ScaleTransform(4) maps
            // path coordinates onto it.
            using (Bitmap super = new Bitmap(width * 4, height * 4, Imaging.PixelFormat.Format32bppPArgb)) {
                using (Graphics graphics = Graphics.FromImage(super)) {
                    using (Brush white = new SolidBrush(Color.White)) {
                        graphics.Clear(Color.Transparent);
                        graphics.ScaleTransform(4f, 4f);
                        graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                        graphics.FillPath(white, path);
                    }
                }
                // The result belongs to the caller; it is disposed here only if a later step
                // throws.
                Bitmap bitmap = new Bitmap(width, height, Imaging.PixelFormat.Format32bppPArgb);
                try {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    using (Imaging.ImageAttributes attributes = new Imaging.ImageAttributes()) {
                        // SourceCopy writes the downsampled pixels as they are, without blending
                        // over the new bitmap's initial contents.
                        graphics.CompositingMode = Drawing2D.CompositingMode.SourceCopy;
                        graphics.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
                        // Mirrored wrapping keeps the bicubic filter from pulling transparent
                        // pixels in at the image edges.
                        attributes.SetWrapMode(Drawing2D.WrapMode.TileFlipXY);
                        graphics.DrawImage(super, new Rectangle(0, 0, width, height), 0, 0, super.Width,
                            super.Height, GraphicsUnit.Pixel, attributes);
                    }
                    ApplyGlyphColor(bitmap, color);
                    if (rotation == 90) bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    else if (rotation == 270) bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    return bitmap;
                } catch { bitmap.Dispose(); throw; }
            }
        }

        /// <summary>
        /// Replaces every pixel with the colour premultiplied by the pixel's alpha scaled by
        /// color.A. Only the source alpha is read, since the drawn pixels were white.
        /// </summary>
        private static void ApplyGlyphColor(Bitmap bitmap, Color color) {
            Imaging.BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                Imaging.ImageLockMode.ReadWrite, Imaging.PixelFormat.Format32bppPArgb);
            try {
                // Copies one row of Width * 4 bytes at a time; the stride may include padding, so
                // each row's address comes from Stride.
                byte[] row = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++) {
                    IntPtr address = IntPtr.Add(data.Scan0, y * data.Stride);
                    Marshal.Copy(address, row, 0, row.Length);
                    for (int i = 0; i < row.Length; i += 4) {
                        // Integer rounding: coverage 128 with color.A 255 gives (32640 + 127) /
                        // 255 = 128, and R = 200 then becomes (25600 + 127) / 255 = 100.
                        int alpha = (row[i + 3] * color.A + 127) / 255;
                        row[i] = (byte)((color.B * alpha + 127) / 255);
                        row[i + 1] = (byte)((color.G * alpha + 127) / 255);
                        row[i + 2] = (byte)((color.R * alpha + 127) / 255);
                        row[i + 3] = (byte)alpha;
                    }
                    Marshal.Copy(row, 0, address, row.Length);
                }
            } finally { bitmap.UnlockBits(data); }
        }
    }

    /// <summary>
    /// Pre-builds outlines for digits, '-' and the unit letters, then lays out fixed-width digit
    /// cells. Changing values therefore do not change the canvas size or shift the glyphs. The
    /// caller must dispose the layout to release the cached paths.
    /// </summary>
    internal sealed class OverlayMetricLayout : IDisposable {
        /// <summary>
        /// Glyph indices: 0–9 are the digits, 10 is '-', 11 is 'w' (power unit), 12 is 'c'
        /// (temperature unit).
        /// </summary>
        private const string Characters = "0123456789-wc";
        private const int PowerDigits = 4;
        private const int TemperatureDigits = 3;
        private readonly Drawing2D.GraphicsPath[] glyphs = new Drawing2D.GraphicsPath[Characters.Length];
        private readonly RectangleF[] bounds = new RectangleF[Characters.Length];
        private readonly bool showPower, showTemperature;
        private readonly int digitAdvance, unitGap;
        private readonly float top;
        private readonly Point powerOrigin, temperatureOrigin;
        private readonly Size canvas;

        internal OverlayMetricLayout(int pixels, bool power, bool temperature, int spacing) {
            showPower = power; showTemperature = temperature;
            // Size is clamped to 8..288 pixels and spacing to -20..20 before any geometry is
            // derived.
            pixels = Math.Max(8, Math.Min(288, pixels));
            spacing = Math.Max(-20, Math.Min(20, spacing));
            try {
                float maxDigitWidth = 0, maxInk = 0, minTop = float.MaxValue;
                for (int index = 0; index < Characters.Length; index++) {
                    glyphs[index] = ModernTypography.TextPath(Characters[index].ToString(), pixels);
                    bounds[index] = glyphs[index].GetBounds();
                    minTop = Math.Min(minTop, bounds[index].Top); maxInk = Math.Max(maxInk, bounds[index].Bottom);
                    // Indices 0..10 cover the digits and '-', so a "--" placeholder also fits the
                    // digit cell.
                    if (index <= 10) maxDigitWidth = Math.Max(maxDigitWidth, bounds[index].Width);
                }
                // Every glyph is later placed relative to this shared top, so glyphs keep their
                // vertical offsets from each other.
                top = minTop;
                float naturalAdvance, spaceWidth;
                using (Drawing2D.GraphicsPath twoDigits = ModernTypography.TextPath("00", pixels))
                using (Drawing2D.GraphicsPath twoSeparatedDigits = ModernTypography.TextPath("0 0", pixels)) {
                    // Width of "00" minus width of "0" is the distance between the starts of two
                    // adjacent digits. Adding a space gives the width of one space for the gap
                    // below.
                    naturalAdvance = twoDigits.GetBounds().Width - bounds[0].Width;
                    spaceWidth = twoSeparatedDigits.GetBounds().Width - twoDigits.GetBounds().Width;
                }
                // The cell is at least the widest digit plus 4% of the size. Example: natural
                // advance 26.5 with widest digit 24 at 48 px gives max(26.5, 25.92), rounded up to
                // 27.
                digitAdvance = (int)Math.Ceiling(Math.Max(naturalAdvance, maxDigitWidth + pixels * 0.04f));
                // Example: 48 px gives round(2.0) = 2; below 36 px this rounds to 1 or less and is
                // raised to 1.
                unitGap = Math.Max(1, (int)Math.Round(pixels / 24.0));
                // Power uses four cells, the unit gap and the 'w' ink width. Example: advance 27,
                // gap 2, 'w' width 33 give 108 + 2 + 33 = 143.
                int powerWidth = PowerDigits * digitAdvance + unitGap + (int)Math.Ceiling(bounds[11].Width);
                int temperatureWidth = TemperatureDigits * digitAdvance + unitGap + (int)Math.Ceiling(bounds[12].Width);
                int height = (int)Math.Ceiling(maxInk - top);
                int width = power ? powerWidth : temperature ? temperatureWidth : 0;
                powerOrigin = new Point(1, 1); temperatureOrigin = new Point(1, 1);
                if (power && temperature) {
                    // A negative spacing stacks temperature below power, right-aligned to the
                    // wider block, moved down by -spacing line advances of the font.
                    if (spacing < 0) {
                        int lineAdvance;
                        using (Font font = ModernTypography.Create(pixels, true, GraphicsUnit.Pixel))
                            lineAdvance = (int)Math.Ceiling((double)pixels * font.FontFamily.GetLineSpacing(font.Style) /
                                font.FontFamily.GetEmHeight(font.Style));
                        width = Math.Max(powerWidth, temperatureWidth);
                        powerOrigin = new Point(1 + width - powerWidth, 1);
                        // Example: spacing -1 with line advance 64 places temperature 64 pixels
                        // lower and adds 64 to the height.
                        temperatureOrigin = new Point(1 + width - temperatureWidth, 1 + lineAdvance * -spacing);
                        height += lineAdvance * -spacing;
                    } else {
                        // A non-negative spacing places the blocks side by side, separated by
                        // spacing space widths; spacing 0 puts them edge to edge.
                        int gap = (int)Math.Round(spaceWidth * spacing);
                        temperatureOrigin = new Point(1 + powerWidth + gap, 1);
                        width = powerWidth + gap + temperatureWidth;
                    }
                }
                // Adds the 1-pixel border on each side that the origins at (1,1) assume; empty
                // when neither metric is shown.
                canvas = power || temperature ? new Size(width + 2, height + 2) : Size.Empty;
            } catch { Dispose(); throw; }
        }

        internal Size SizeAtRotation(int rotation) {
            return rotation == 90 || rotation == 270 ? new Size(canvas.Height, canvas.Width) : canvas;
        }

        /// <summary>
        /// Values outside each metric's range render as "--". With nothing shown, a 1x1 canvas is
        /// rendered from an empty path.
        /// </summary>
        internal Bitmap Render(int power, int temperature, Color color, int rotation) {
            using (Drawing2D.GraphicsPath path = new Drawing2D.GraphicsPath()) {
                if (showPower) AppendMetric(path, power, PowerDigits, 'w', powerOrigin);
                if (showTemperature) AppendMetric(path, temperature, TemperatureDigits, 'c', temperatureOrigin);
                return ModernTypography.RenderPath(path, canvas.IsEmpty ? new Size(1, 1) : canvas, color, rotation);
            }
        }

        /// <summary>
        /// Right-aligns the number in its cells and centres each glyph horizontally in its cell.
        /// The unit always sits after the last cell, whatever the number's length.
        /// </summary>
        private void AppendMetric(Drawing2D.GraphicsPath target, int value, int digits, char unit, Point origin) {
            int maximum = digits == PowerDigits ? 9999 : 999;
            // Power accepts 0..9999 and temperature 0..999; anything else, including negatives,
            // shows "--".
            string number = value < 0 || value > maximum ? "--" : value.ToString(CultureInfo.InvariantCulture);
            // Example: temperature 65 in 3 cells gives first = 1, so '6' goes in cell 1 and '5' in
            // cell 2.
            int first = digits - number.Length;
            for (int index = 0; index < number.Length; index++) {
                int glyph = Characters.IndexOf(number[index]);
                AppendGlyph(target, glyph, origin.X + (first + index) * digitAdvance +
                    (digitAdvance - bounds[glyph].Width) / 2f, origin.Y);
            }
            AppendGlyph(target, Characters.IndexOf(unit), origin.X + digits * digitAdvance + unitGap, origin.Y);
        }

        /// <summary>
        /// Clones the cached outline so the cached glyph stays untransformed for later renders.
        /// </summary>
        private void AppendGlyph(Drawing2D.GraphicsPath target, int index, float x, float y) {
            using (Drawing2D.GraphicsPath copy = (Drawing2D.GraphicsPath)glyphs[index].Clone())
            using (Drawing2D.Matrix matrix = new Drawing2D.Matrix()) {
                // Puts the glyph's ink left edge at x and the layout's shared top at y.
                matrix.Translate(x - bounds[index].Left, y - top);
                copy.Transform(matrix); target.AddPath(copy, false);
            }
        }

        /// <summary>
        /// Also called from the constructor's catch, so it skips array slots that were never
        /// filled.
        /// </summary>
        public void Dispose() {
            for (int index = 0; index < glyphs.Length; index++)
                if (glyphs[index] != null) { glyphs[index].Dispose(); glyphs[index] = null; }
        }
    }

    /// <summary>
    /// Paints text of the form "GPU a BRD b TMP c" as three equal columns. Each column has a
    /// left-aligned caption and a right-aligned value. Any other text falls back to the normal
    /// Label painting.
    /// </summary>
    internal sealed class TelemetryLabel : Label {
        protected override void OnPaint(PaintEventArgs e) {
            string[] parts = Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Needs exactly six whitespace-separated tokens with the captions in positions 0, 2
            // and 4.
            if (parts.Length != 6 || parts[0] != "GPU" || parts[2] != "BRD" || parts[4] != "TMP") {
                base.OnPaint(e); return;
            }
            float third = ClientSize.Width / 3f;
            for (int item = 0; item < 3; item++) {
                // Example: width 300 gives columns 0–91, 100–191 and 200–300. The first two stop 9
                // pixels short of the next column, and in each column the caption takes 40% (40
                // px) and the value fills the rest.
                int left = (int)Math.Round(item * third), right = (int)Math.Round((item + 1) * third) - (item == 2 ? 0 : 9);
                Rectangle label = new Rectangle(left, 0, (int)Math.Round(third * 0.4f), Height);
                Rectangle amount = new Rectangle(label.Right, 0, Math.Max(1, right - label.Right), Height);
                const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                TextRenderer.DrawText(e.Graphics, parts[item * 2], Font, label, ForeColor, flags);
                TextRenderer.DrawText(e.Graphics, parts[item * 2 + 1], Font, amount,
                    ForeColor, flags | TextFormatFlags.Right);
            }
        }
    }
}
