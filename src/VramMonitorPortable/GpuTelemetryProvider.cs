using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace VramMonitorPortable
{
    internal sealed class GpuTelemetryReading
    {
        public readonly int UtilizationPercent;
        public readonly double BoardPowerWatts;
        public readonly int TemperatureCelsius;
        public readonly bool HasUtilization;
        public readonly bool HasBoardPower;
        public readonly bool HasTemperature;
        public readonly string Diagnostic;
        public GpuTelemetryReading(int utilizationPercent, bool hasUtilization, double boardPowerWatts, bool hasBoardPower, int temperatureCelsius, bool hasTemperature, string diagnostic)
        { UtilizationPercent = utilizationPercent; HasUtilization = hasUtilization; BoardPowerWatts = boardPowerWatts; HasBoardPower = hasBoardPower; TemperatureCelsius = temperatureCelsius; HasTemperature = hasTemperature; Diagnostic = diagnostic; }
    }

    /// <summary>
    /// GPU load, board power and temperature from NVIDIA's NVML. NVML stays initialised between
    /// reads until Reset.
    /// </summary>
    internal static class GpuTelemetryProvider
    {
        private const int Success = 0, TemperatureGpu = 0, AdapterAddressQuery = 6;
        private static bool initialised;

        /// <summary>
        /// Finds the NVML device of a DXGI adapter by its PCI address, or by its name where that
        /// address can't be had and no other adapter shares the name.
        /// </summary>
        public static bool TryRead(VramAdapterInfo adapter, bool uniqueName, out GpuTelemetryReading reading, out string error)
        {
            GpuPciAddress address = AdapterAddress(adapter);
            if (address == null && !uniqueName)
            {
                reading = null;
                error = "The PCI address of " + adapter.Name + " is unavailable and its name is not unique.";
                return false;
            }
            return Read(address, adapter.Name, out reading, out error);
        }

        public static bool TryRead(string gpuName, out GpuTelemetryReading reading, out string error)
        {
            return Read(null, gpuName, out reading, out error);
        }

        public static void Reset()
        {
            if (!initialised) return;
            initialised = false;
            nvmlShutdown();
        }

        /// <summary>
        /// DXGI and NVML spell one GPU differently: case, whitespace, and NVML may drop the leading
        /// vendor word.
        /// </summary>
        internal static string NormalizeGpuName(string name)
        {
            string collapsed = string.Join(" ", (name ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
            return collapsed.StartsWith("NVIDIA ", StringComparison.Ordinal) ? collapsed.Substring(7) : collapsed;
        }

        /// <summary>
        /// A null address matches by name: the one device whose normalized name equals gpuName's.
        /// </summary>
        private static bool Read(GpuPciAddress address, string gpuName, out GpuTelemetryReading reading, out string error)
        {
            reading = null;
            try
            {
                if (!initialised)
                {
                    Check(nvmlInit_v2(), "NVML initialisation");
                    initialised = true;
                }
                uint count;
                Check(nvmlDeviceGetCount_v2(out count), "NVML device count");
                IntPtr chosen = IntPtr.Zero;
                string chosenName = null, chosenBusId = null;
                int matches = 0;
                for (uint index = 0; index < count; index++)
                {
                    IntPtr device;
                    Check(nvmlDeviceGetHandleByIndex_v2(index, out device), "NVML device handle");
                    var name = new StringBuilder(96);
                    Check(nvmlDeviceGetName(device, name, (uint)name.Capacity), "NVML device name");
                    PciInfo pci;
                    Check(nvmlDeviceGetPciInfo_v3(device, out pci), "NVML PCI info");
                    bool match = address != null
                        ? address.Matches(GpuPciAddress.ParseNvml(pci.BusId))
                        : NormalizeGpuName(name.ToString()) == NormalizeGpuName(gpuName);
                    if (!match) continue;
                    matches++;
                    chosen = device; chosenName = name.ToString(); chosenBusId = pci.BusId;
                }
                if (matches != 1)
                {
                    error = address != null
                        ? "No NVML device at PCI address " + address + "."
                        : string.Format(CultureInfo.InvariantCulture, "{0} NVML devices named {1}; exactly one is needed.", matches, gpuName);
                    return false;
                }
                // A sensor that fails leaves its value 0 and its flag false.
                Utilization utilization;
                uint milliwatts, temperature;
                bool hasUtilization = nvmlDeviceGetUtilizationRates(chosen, out utilization) == Success;
                bool hasPower = nvmlDeviceGetPowerUsage(chosen, out milliwatts) == Success;
                bool hasTemperature = nvmlDeviceGetTemperature(chosen, TemperatureGpu, out temperature) == Success;
                if (!hasUtilization && !hasPower && !hasTemperature)
                {
                    error = "No NVML sensor could be read on " + chosenName + ".";
                    return false;
                }
                reading = new GpuTelemetryReading(
                    hasUtilization ? (int)utilization.Gpu : 0, hasUtilization,
                    hasPower ? milliwatts / 1000.0 : 0, hasPower,
                    hasTemperature ? (int)temperature : 0, hasTemperature,
                    string.Format("NVML device {0} (bus id {1}) matched by {2}.", chosenName, chosenBusId,
                        address != null ? "PCI address " + address : "name"));
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                error = ex is InvalidOperationException ? ex.Message : "NVML could not be loaded: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The adapter's bus, device and function from the kernel graphics driver, or null when they
        /// can't be had.
        /// </summary>
        private static GpuPciAddress AdapterAddress(VramAdapterInfo adapter)
        {
            try
            {
                var open = new OpenAdapterFromLuid { LuidLow = adapter.LuidLow, LuidHigh = adapter.LuidHigh };
                if (D3DKMTOpenAdapterFromLuid(ref open) != Success) return null;
                IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf<AdapterAddressInfo>());
                try
                {
                    var query = new QueryAdapterInfo { Adapter = open.Adapter, Type = AdapterAddressQuery, Data = buffer, DataSize = (uint)Marshal.SizeOf<AdapterAddressInfo>() };
                    if (D3DKMTQueryAdapterInfo(ref query) != Success) return null;
                    var info = Marshal.PtrToStructure<AdapterAddressInfo>(buffer);
                    return new GpuPciAddress(info.Bus, info.Device, info.Function);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                    var close = new CloseAdapter { Adapter = open.Adapter };
                    D3DKMTCloseAdapter(ref close);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return null;
            }
        }

        private static void Check(int result, string operation)
        {
            if (result != Success) throw new InvalidOperationException(string.Format("{0} failed (0x{1:X8}).", operation, result));
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct PciInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string BusIdLegacy;
            public uint Domain, Bus, Device, PciDeviceId, PciSubSystemId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string BusId;
        }

        private struct Utilization { public uint Gpu, Memory; }

        private struct OpenAdapterFromLuid { public uint LuidLow; public int LuidHigh; public uint Adapter; }

        private struct QueryAdapterInfo { public uint Adapter; public int Type; public IntPtr Data; public uint DataSize; }

        private struct AdapterAddressInfo { public uint Bus, Device, Function; }

        private struct CloseAdapter { public uint Adapter; }

        [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
        private static extern int nvmlInit_v2();

        [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")]
        private static extern int nvmlShutdown();

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCount_v2")]
        private static extern int nvmlDeviceGetCount_v2(out uint count);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
        private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName", CharSet = CharSet.Ansi)]
        private static extern int nvmlDeviceGetName(IntPtr device, StringBuilder name, uint length);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPciInfo_v3")]
        private static extern int nvmlDeviceGetPciInfo_v3(IntPtr device, out PciInfo pci);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUtilizationRates")]
        private static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Utilization utilization);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerUsage")]
        private static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint milliwatts);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
        private static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint celsius);

        [DllImport("gdi32.dll", EntryPoint = "D3DKMTOpenAdapterFromLuid")]
        private static extern int D3DKMTOpenAdapterFromLuid(ref OpenAdapterFromLuid open);

        [DllImport("gdi32.dll", EntryPoint = "D3DKMTQueryAdapterInfo")]
        private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo query);

        [DllImport("gdi32.dll", EntryPoint = "D3DKMTCloseAdapter")]
        private static extern int D3DKMTCloseAdapter(ref CloseAdapter close);
    }
}
