/*
 * Lists the machine's hardware graphics adapters through DXGI. List creates a factory, walks
 * adapter indices with EnumAdapters1, reads each adapter's description into AdapterDesc1 and turns
 * the kept ones into DxgiAdapter records. The private COM interfaces and struct mirror the native
 * layouts only as far as these calls need. Every COM object obtained is released before List
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>Egy hardveres videókártya: LUID (GpuCounters.Format alakban), név, gyártókód, dedikált memória GiB-ben.</summary>
public sealed record DxgiAdapter(string Luid, string Name, uint VendorId, double DedicatedGb);

/// <summary>
/// DXGI-vel felsorolja, mely fizikai videókártyák elérhetők a gépen (LUID alapján).
/// Tipikusan több elem: integrált + dedikált (Optimus-os laptop), vagy eGPU.
/// </summary>
public static class Dxgi
{
    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1 factory);

    /// <summary>
    /// Never throws. If the factory cannot be created it returns an empty list, and any exception
    /// during enumeration clears the list, so callers get either every kept adapter or none.
    /// </summary>
    public static List<DxgiAdapter> List()
    {
        var list = new List<DxgiAdapter>();
        IDXGIFactory1? factory = null;
        try
        {
            var iid = typeof(IDXGIFactory1).GUID;
            if (CreateDXGIFactory1(ref iid, out factory) != 0 || factory == null) return list;

            // Indices advance until EnumAdapters1 returns a nonzero result, which DXGI does past
            // the last adapter; at most 16 are examined.
            for (uint i = 0; i < 16; i++)
            {
                if (factory.EnumAdapters1(i, out var a) != 0) break;
                try
                {
                    // An adapter whose description cannot be read is skipped, and the finally
                    // block still releases it because continue leaves through finally.
                    if (a.GetDesc1(out var d) != 0) continue;
                    if ((d.Flags & 2) != 0) continue; // szoftveres (Microsoft Basic Render)
                    if (d.VendorId == 0x1414) continue; // Microsoft virtuális adapter
                    // Dedicated memory is converted from bytes to GiB, e.g. 8589934592 bytes gives
                    // 8.0.
                    list.Add(new DxgiAdapter(
                        GpuCounters.Format((uint)d.LuidHigh, d.LuidLow),
                        (d.Description ?? "").Trim(),
                        d.VendorId,
                        d.DedicatedVideoMemory / (1024.0 * 1024 * 1024)));
                }
                finally { Marshal.ReleaseComObject(a); }
            }
        }
        catch { list.Clear(); }
        finally
        {
            if (factory != null) { try { Marshal.ReleaseComObject(factory); } catch { } }
        }
        return list;
    }

    /// <summary>
    /// Field order, Unicode strings and nuint for the size fields must match the native descriptor
    /// so that GetDesc1 fills the out parameter correctly; Description is a fixed 128-character
    /// buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    /// <summary>
    /// COM interop calls methods by vtable slot, so the inherited methods are declared in order
    /// before EnumAdapters1 even though only EnumAdapters1 is called; removing or reordering any of
    /// them would call the wrong slot. PreserveSig keeps the raw HRESULTs, which List compares
    /// against 0.
    /// </summary>
    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        [PreserveSig] int SetPrivateData(ref Guid n, uint s, nint d);
        [PreserveSig] int SetPrivateDataInterface(ref Guid n, nint u);
        [PreserveSig] int GetPrivateData(ref Guid n, ref uint s, nint d);
        [PreserveSig] int GetParent(ref Guid r, out nint p);
        [PreserveSig] int EnumAdapters(uint i, out nint a);
        [PreserveSig] int MakeWindowAssociation(nint h, uint f);
        [PreserveSig] int GetWindowAssociation(out nint h);
        [PreserveSig] int CreateSwapChain(nint dev, nint desc, out nint sc);
        [PreserveSig] int CreateSoftwareAdapter(nint module, out nint a);
        [PreserveSig] int EnumAdapters1(uint i,
            [MarshalAs(UnmanagedType.Interface)] out IDXGIAdapter1 adapter);
        [PreserveSig] int IsCurrent();
    }

    /// <summary>
    /// GetDesc1 is the last slot here, so every earlier method must stay in place.
    /// </summary>
    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        [PreserveSig] int SetPrivateData(ref Guid n, uint s, nint d);
        [PreserveSig] int SetPrivateDataInterface(ref Guid n, nint u);
        [PreserveSig] int GetPrivateData(ref Guid n, ref uint s, nint d);
        [PreserveSig] int GetParent(ref Guid r, out nint p);
        [PreserveSig] int EnumOutputs(uint i, out nint o);
        [PreserveSig] int GetDesc(nint desc);
        [PreserveSig] int CheckInterfaceSupport(ref Guid g, out long umd);
        [PreserveSig] int GetDesc1(out AdapterDesc1 desc);
    }
}
