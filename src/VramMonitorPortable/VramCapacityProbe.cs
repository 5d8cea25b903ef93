using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VramMonitorPortable
{
    /// <summary>
    /// Lists the hardware GPU adapters through DXGI. Every COM object is released before return.
    /// </summary>
    internal static class VramCapacityProbe
    {
        private const uint Success = 0, NotFound = 0x887A0002, SoftwareAdapter = 0x2;
        private static readonly Guid Factory1Id = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");

        public static bool TryGetTotalDedicatedBytes(out long capacity, out string error)
        {
            capacity = 0;
            VramAdapterInfo[] adapters;
            if (!TryGetAdapters(out adapters, out error)) return false;
            foreach (VramAdapterInfo adapter in adapters) capacity = checked(capacity + adapter.DedicatedBytes);
            return true;
        }

        public static bool TryGetAdapters(out VramAdapterInfo[] adapters, out string error)
        {
            adapters = new VramAdapterInfo[0];
            error = null;
            IntPtr factory = IntPtr.Zero;
            var found = new List<VramAdapterInfo>();
            try
            {
                Guid id = Factory1Id;
                Check(CreateDXGIFactory1(ref id, out factory), "Create DXGI factory");
                // IDXGIFactory1::EnumAdapters1 is vtable slot 12; it answers NotFound past the last
                // adapter.
                var enumAdapters = Method<EnumAdapters1>(factory, 12);
                for (uint index = 0; ; index++)
                {
                    IntPtr adapter;
                    uint result = enumAdapters(factory, index, out adapter);
                    if (result == NotFound) break;
                    Check(result, "Enumerate DXGI adapters");
                    try
                    {
                        // IDXGIAdapter1::GetDesc1 is vtable slot 10.
                        AdapterDesc desc;
                        Check(Method<GetDesc1>(adapter, 10)(adapter, out desc), "Read DXGI adapter description");
                        if ((desc.Flags & SoftwareAdapter) != 0) continue;
                        found.Add(new VramAdapterInfo(desc.Description, checked((long)desc.DedicatedVideoMemory.ToUInt64()), desc.LuidLow, desc.LuidHigh));
                    }
                    finally { Release(adapter); }
                }
                if (found.Count == 0) throw new InvalidOperationException("No hardware GPU adapter was found.");
                adapters = found.ToArray();
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is OverflowException)
            {
                error = ex.Message;
                return false;
            }
            finally { Release(factory); }
        }

        private static void Check(uint result, string operation)
        {
            if (result != Success) throw new InvalidOperationException(string.Format("{0} failed (0x{1:X8}).", operation, result));
        }

        private static T Method<T>(IntPtr instance, int slot) where T : class
        {
            IntPtr vtable = Marshal.ReadIntPtr(instance);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size));
        }

        private static void Release(IntPtr instance)
        {
            // IUnknown::Release is vtable slot 2.
            if (instance != IntPtr.Zero) Method<ReleaseMethod>(instance, 2)(instance);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AdapterDesc
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
            public uint VendorId, DeviceId, SubSysId, Revision;
            public UIntPtr DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
            public uint LuidLow; public int LuidHigh;
            public uint Flags;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint EnumAdapters1(IntPtr factory, uint index, out IntPtr adapter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint GetDesc1(IntPtr adapter, out AdapterDesc desc);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseMethod(IntPtr instance);

        [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
        private static extern uint CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
    }
}
