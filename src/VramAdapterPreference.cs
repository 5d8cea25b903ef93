/*
 * Holds adapter identity data and parses PCI bus locations. VramAdapterInfo pairs a name and a
 * dedicated memory size with an adapter LUID split into low and high halves. GpuPciAddress keeps
 * bus, device and function numbers, compares them field by field, and prints them as a two-digit
 * hex bus and device with a one-digit hex function.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

internal sealed class VramAdapterInfo
{
    public readonly string Name;
    public readonly long DedicatedBytes;
    public readonly uint LuidLow;
    public readonly int LuidHigh;
    public VramAdapterInfo(string name, long dedicatedBytes, uint luidLow, int luidHigh)
    { Name = name; DedicatedBytes = dedicatedBytes; LuidLow = luidLow; LuidHigh = luidHigh; }
}

internal sealed class GpuPciAddress
{
    internal readonly uint Bus;
    internal readonly uint Device;
    internal readonly uint Function;

    internal GpuPciAddress(uint bus, uint device, uint function)
    { Bus = bus; Device = device; Function = function; }

    internal bool Matches(GpuPciAddress other)
    { return other != null && Bus == other.Bus && Device == other.Device && Function == other.Function; }

    public override string ToString()
    { return string.Format(CultureInfo.InvariantCulture, "{0:X2}:{1:X2}.{2:X}", Bus, Device, Function); }

    /// <summary>
    /// Expects three colon-separated hex fields, with the last one split on a dot. The first field
    /// is parsed but discarded, so "0000:01:00.0" gives bus 1, device 0 and function 0. A null or
    /// empty string, a wrong field count, any hex parse failure or an out-of-range value all return
    /// null.
    /// </summary>
    internal static GpuPciAddress ParseNvml(string busId)
    {
        if (string.IsNullOrEmpty(busId)) return null;
        string[] fields = busId.Split(':');
        if (fields.Length != 3) return null;
        string[] slot = fields[2].Split('.');
        if (slot.Length != 2) return null;
        uint bus, device, function, ignored;
        NumberStyles hex = NumberStyles.AllowHexSpecifier;
        CultureInfo invariant = CultureInfo.InvariantCulture;
        if (!uint.TryParse(fields[0], hex, invariant, out ignored)
            || !uint.TryParse(fields[1], hex, invariant, out bus)
            || !uint.TryParse(slot[0], hex, invariant, out device)
            || !uint.TryParse(slot[1], hex, invariant, out function))
            return null;
        if (bus > 0xFF || device > 0x1F || function > 0x07) return null;
        return new GpuPciAddress(bus, device, function);
    }
}
