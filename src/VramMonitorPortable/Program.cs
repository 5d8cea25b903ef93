/*
 * Either runs one of several command-line test or worker modes and exits, or starts the single
 * overlay window. The test modes write an OK|/ERROR| result, or one line per adapter, to the file
 * path given as the second argument. Normal startup takes a per-session named mutex; a later
 * launch that cannot own it signals a named event instead. In the first instance, a thread-pool
 * wait on that event marshals RestoreFromTray onto the UI thread, and both handles stay open for
 * the whole Application.Run loop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VramMonitorPortable
{
    internal static class Program
    {
        private const string SingleInstanceMutexName = "Local\\SystemMonitorOverlay.SingleInstance.v1";
        private const string ShowExistingEventName = "Local\\SystemMonitorOverlay.ShowExisting.v1";

        /// <summary>
        /// A missing event (the first instance has not created it yet or has already exited) and
        /// denied access are both ignored, so the second launch just exits.
        /// </summary>
        private static void SignalExistingInstance()
        {
            try
            {
                using (var handle = EventWaitHandle.OpenExisting(ShowExistingEventName))
                {
                    handle.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Argument checks are exact and case-sensitive. A mode flag given with the wrong
            // number of arguments falls through to normal startup.
            if (args.Length == 3 && args[0] == "--monitor-worker")
            {
                MonitorWorker.Run(args[1], args[2]);
                return;
            }
            if (args.Length == 2 && args[0] == "--capacity-test")
            {
                long capacity;
                string error;
                var ok = VramCapacityProbe.TryGetTotalDedicatedBytes(out capacity, out error);
                // args[1] is the output path, and any existing file there is overwritten.
                File.WriteAllText(
                    args[1], ok ? "OK|" + capacity : "ERROR|" + error);
                return;
            }
            if (args.Length == 2 && args[0] == "--gpu-test")
            {
                VramAdapterInfo[] adapters;
                string adapterError;
                if (!VramCapacityProbe.TryGetAdapters(out adapters, out adapterError))
                {
                    File.WriteAllText(args[1], "ERROR|" + adapterError);
                    return;
                }
                VramUsageSnapshot activeUsage;
                // The counters are read once, only to learn which adapter LUID is active, and are
                // disposed right after.
                using (var activeCounters = new VramCounter())
                {
                    activeUsage = activeCounters.ReadUsage();
                }
                var output = new StringBuilder();
                foreach (var adapter in adapters)
                {
                    var activeAdapter =
                        adapter.LuidLow == activeUsage.ActiveLuidLow
                        && adapter.LuidHigh == activeUsage.ActiveLuidHigh;
                    // The high half is cast unchecked to uint so that a negative value prints as
                    // eight hex digits.
                    output.AppendLine(string.Format(
                        "{0}|{1}|0x{2:X8}|0x{3:X8}",
                        activeAdapter ? "ACTIVE" : "ADAPTER",
                        adapter.Name,
                        unchecked((uint)adapter.LuidHigh),
                        adapter.LuidLow));
                }
                File.WriteAllText(args[1], output.ToString());
                return;
            }
            if (args.Length == 3 && args[0] == "--telemetry-test")
            {
                GpuTelemetryReading reading;
                string error;
                var ok = GpuTelemetryProvider.TryRead(args[2], out reading, out error);
                // Invariant culture with F3 prints watts with a '.' and three decimals; the three
                // Has flags print as True/False.
                File.WriteAllText(
                    args[1], ok
                        ? string.Format(
                            CultureInfo.InvariantCulture,
                            "OK|{0}|{1:F3}|{2}|{3}|{4}|{5}",
                            reading.UtilizationPercent, reading.BoardPowerWatts,
                            reading.TemperatureCelsius, reading.HasUtilization,
                            reading.HasBoardPower, reading.HasTemperature)
                        : "ERROR|" + error);
                return;
            }

            bool ownsMutex;
            // Requests initial ownership; ownsMutex comes back false when another process in the
            // same session already holds the name. The mutex is held until this using ends after
            // Application.Run returns.
            using (var singleInstance = new Mutex(
                true, SingleInstanceMutexName, out ownsMutex))
            {
                if (!ownsMutex)
                {
                    // A second startup request should display the existing
                    // dashboard. Only hidden startup launches stay silent.
                    var hiddenStart = args.Length == 1 && args[0] == "--startup";
                    // Only a launch whose sole argument is "--startup" skips the signal.
                    if (!hiddenStart)
                    {
                        SignalExistingInstance();
                    }
                    return;
                }

                // AutoReset, so each Set wakes the watcher once and the event resets itself.
                using (var showExisting = new EventWaitHandle(
                    false, EventResetMode.AutoReset, ShowExistingEventName))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    var form = new VramForm();
                    // Reading Handle forces the window handle to be created, so BeginInvoke from
                    // the pool thread works even before the form is shown.
                    var handle = form.Handle;
                    // With Timeout.Infinite and executeOnlyOnce false, the callback runs on a pool
                    // thread each time the event is set and never on a timeout.
                    var showWatcher = ThreadPool.RegisterWaitForSingleObject(
                        showExisting,
                        (state, timedOut) =>
                        {
                            if (form.IsDisposed)
                            {
                                return;
                            }
                            try
                            {
                                // Posts RestoreFromTray to the UI thread; an
                                // InvalidOperationException, raised when the handle is gone during
                                // shutdown, is ignored.
                                form.BeginInvoke(
                                    (MethodInvoker)form.RestoreFromTray);
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        },
                        null, Timeout.Infinite, false);
                    if (args.Length == 1 && args[0] == "--auto-close")
                    {
                        // The timer is created in Shown, so the 3000 ms starts counting once the
                        // window first appears. It stops and disposes itself before calling
                        // ExitApplication, so it fires only once.
                        form.Shown += delegate
                        {
                            var closeTimer = new System.Windows.Forms.Timer();
                            closeTimer.Interval = 3000;
                            closeTimer.Tick += delegate {
                                closeTimer.Stop();
                                closeTimer.Dispose();
                                form.ExitApplication();
                            };
                            closeTimer.Start();
                        };
                    }
                    try
                    {
                        Application.Run(form);
                    }
                    finally
                    {
                        // Stops further callbacks before the enclosing using disposes the event
                        // handle.
                        showWatcher.Unregister(null);
                    }
                }
            }
        }
    }
}
