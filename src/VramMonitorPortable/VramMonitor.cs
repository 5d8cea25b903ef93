/*
 * Reads dedicated GPU memory use through the Windows Performance Data Helper (PDH) API.
 * VramCounter opens one PDH query and expands the dedicated-usage wildcard into per-instance
 * counter paths. It keeps only physical-adapter instances and records each one's LUID parsed from
 * its path. Each ReadUsage collects the query once, sums every valid value, and reports the
 * largest value with its LUID as a VramUsageSnapshot. Dispose closes the query, which also
 * releases the counters added to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VramMonitorPortable
{
    internal sealed class VramUsageSnapshot
    {
        public readonly long TotalBytes;
        public readonly long ActiveBytes;
        public readonly uint ActiveLuidLow;
        public readonly int ActiveLuidHigh;
        public VramUsageSnapshot(long totalBytes, long activeBytes, uint activeLuidLow, int activeLuidHigh) { TotalBytes = totalBytes; ActiveBytes = activeBytes; ActiveLuidLow = activeLuidLow; ActiveLuidHigh = activeLuidHigh; }
    }

    internal sealed class VramCounter : IDisposable
    {
        /// <summary>
        /// MoreData is the status a size-probing call returns when a bigger buffer is needed.
        /// FormatDouble requests a double-precision formatted value.
        /// </summary>
        private const uint Success = 0, NewData = 1, MoreData = 0x800007D2, FormatDouble = 0x00000200;
        private readonly IntPtr query;
        private readonly List<CounterEntry> counters = new List<CounterEntry>();

        public VramCounter()
        {
            Check(PdhOpenQuery(IntPtr.Zero, UIntPtr.Zero, out query), "Open PDH query");
            // Any failure after the query opens closes the query before rethrowing, because a
            // constructor that throws leaves no object whose Dispose could do it.
            try
            {
                const string wildcardPath = @"\GPU Adapter Memory(*)\Dedicated Usage";
                foreach (string path in ExpandPaths(wildcardPath))
                {
                    // Only instance names containing "_phys_" are kept; all other instances are
                    // skipped.
                    if (path.IndexOf("_phys_", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    IntPtr counter;
                    Check(PdhAddEnglishCounter(query, path, UIntPtr.Zero, out counter), "Add VRAM counter");
                    uint luidLow; int luidHigh;
                    ParseLuid(path, out luidLow, out luidHigh);
                    counters.Add(new CounterEntry(counter, luidLow, luidHigh));
                }
                // Throws when no instance qualifies, so a constructed counter always has at least
                // one entry.
                if (counters.Count == 0) throw new InvalidOperationException("No physical GPU VRAM counter was found.");
            }
            catch
            {
                PdhCloseQuery(query);
                throw;
            }
        }

        public VramUsageSnapshot ReadUsage()
        {
            Check(PdhCollectQueryData(query), "Read VRAM counters");
            // The largest value starts at -1 so that a read where every counter was skipped can be
            // detected.
            double total = 0, largest = -1;
            uint activeLuidLow = 0; int activeLuidHigh = 0;
            foreach (CounterEntry entry in counters)
            {
                uint type;
                FormattedValue formatted;
                uint result = PdhGetFormattedCounterValue(entry.Counter, FormatDouble, out type, out formatted);
                // Counters that fail, report a bad status, or give NaN, infinite or negative
                // values are skipped instead of failing the whole read.
                if (result != Success) continue;
                if (formatted.Status != Success && formatted.Status != NewData) continue;
                if (double.IsNaN(formatted.DoubleValue) || double.IsInfinity(formatted.DoubleValue) || formatted.DoubleValue < 0) continue;
                total += formatted.DoubleValue;
                // A strict greater-than means ties keep the earlier entry. For example, with two 2
                // GB readings, the first adapter's LUID is reported.
                if (formatted.DoubleValue > largest) { largest = formatted.DoubleValue; activeLuidLow = entry.LuidLow; activeLuidHigh = entry.LuidHigh; }
            }
            long active = RequireValidUsage(largest);
            // The checked cast throws OverflowException if the summed total exceeds the range of
            // long.
            return new VramUsageSnapshot(checked((long)total), active, activeLuidLow, activeLuidHigh);
        }

        internal static long RequireValidUsage(double largest)
        { if (largest < 0 || double.IsNaN(largest) || double.IsInfinity(largest)) throw new IOException("No valid VRAM counters; GPU counters must be recreated."); return checked((long)largest); }

        public void Dispose()
        {
            if (query != IntPtr.Zero) PdhCloseQuery(query);
        }

        private static void Check(uint result, string operation)
        {
            if (result != Success) throw new InvalidOperationException(string.Format("{0} failed (0x{1:X8}).", operation, result));
        }

        private static void ParseLuid(string path, out uint low, out int high)
        {
            // Both halves default to zero. The path must hold "luid_0x", then 8 hex digits for the
            // high part, 3 more characters, then 8 hex digits for the low part. A short path or
            // bad hex leaves both at zero.
            low = 0; high = 0;
            int marker = path.IndexOf("luid_0x", StringComparison.OrdinalIgnoreCase);
            if (marker < 0) return;
            int start = marker + 7;
            int second = start + 11;
            if (second + 8 > path.Length) return;
            try { high = (int)Convert.ToUInt32(path.Substring(start, 8), 16); low = Convert.ToUInt32(path.Substring(second, 8), 16); }
            catch (FormatException) { low = 0; high = 0; }
            catch (OverflowException) { low = 0; high = 0; }
        }

        private sealed class CounterEntry
        {
            public readonly IntPtr Counter; public readonly uint LuidLow; public readonly int LuidHigh;
            public CounterEntry(IntPtr counter, uint luidLow, int luidHigh) { Counter = counter; LuidLow = luidLow; LuidHigh = luidHigh; }
        }

        private static IEnumerable<string> ExpandPaths(string wildcardPath)
        {
            // The first call passes no buffer, only to learn the length needed in characters. The
            // buffer is then allocated at 2 bytes per UTF-16 character.
            uint length = 0;
            uint result = PdhExpandWildCardPath(IntPtr.Zero, wildcardPath, IntPtr.Zero, ref length, 0);
            if (result != MoreData && result != Success) Check(result, "Find VRAM counters");
            IntPtr buffer = Marshal.AllocHGlobal(checked((int)length * 2));
            try
            {
                Check(PdhExpandWildCardPath(IntPtr.Zero, wildcardPath, buffer, ref length, 0), "Expand VRAM counters");
                int offset = 0;
                // The buffer holds null-terminated strings ended by an empty one. Each step
                // advances past one string and its terminator.
                while (offset < length)
                {
                    string value = Marshal.PtrToStringUni(new IntPtr(buffer.ToInt64() + offset * 2));
                    if (string.IsNullOrEmpty(value)) break;
                    yield return value;
                    offset += value.Length + 1;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// The explicit layout puts a status at offset 0 and the double at offset 8, 16 bytes in
        /// all, so the native call fills the fields in place.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct FormattedValue
        {
            [FieldOffset(0)] public uint Status;
            [FieldOffset(8)] public double DoubleValue;
        }

        [DllImport("pdh.dll", EntryPoint = "PdhOpenQuery")]
        private static extern uint PdhOpenQuery(IntPtr dataSource, UIntPtr userData, out IntPtr query);

        [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounter", CharSet = CharSet.Unicode)]
        private static extern uint PdhAddEnglishCounter(IntPtr query, string path, UIntPtr userData, out IntPtr counter);

        [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
        private static extern uint PdhCollectQueryData(IntPtr query);

        [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterValue")]
        private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out FormattedValue value);

        [DllImport("pdh.dll", EntryPoint = "PdhExpandWildCardPath", CharSet = CharSet.Unicode)]
        private static extern uint PdhExpandWildCardPath(IntPtr source, string path, IntPtr list, ref uint length, uint flags);

        [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
        private static extern uint PdhCloseQuery(IntPtr query);
    }
}
