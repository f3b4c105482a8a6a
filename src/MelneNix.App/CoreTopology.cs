/*
 * Lists one affinity mask per physical CPU core by calling GetLogicalProcessorInformation twice:
 * once to learn the buffer size and once to fill the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace MelneNix.App;

/// <summary>CPU-mag topológia beolvasása WinAPI-val (GetLogicalProcessorInformation): fizikai
/// magonkénti affinitás-maszkok. Csak olvas, nem változtat semmit.</summary>
public static class CoreTopology
{
    private struct SLPI { public nuint Mask; public int Relationship; public ulong Reserved1, Reserved2; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformation([Out] SLPI[]? buffer, ref uint length);

    /// <summary>Minden fizikai mag affinitás-maszkja (a mag összes logikai processzorával), a
    /// legalacsonyabb beállított bit szerint rendezve. Hiba esetén üres lista.</summary>
    public static List<ulong> Masks()
    {
        try
        {
            uint len = 0;
            // With a null buffer the call only writes the required byte length into len.
            GetLogicalProcessorInformation(null, ref len);
            int size = Marshal.SizeOf<SLPI>();
            if (len == 0 || size == 0) return new List<ulong>();
            // The byte length divided by the struct size gives the entry count, so SLPI must match
            // the native record layout.
            var buf = new SLPI[len / size];
            // The second call fills the array. Core entries are then kept and ordered by their
            // lowest set bit, so masks 0xC and 0x3 (lowest bits 2 and 0) sort as 0x3, 0xC.
            if (!GetLogicalProcessorInformation(buf, ref len)) return new List<ulong>();
            // RelationProcessorCore = 0
            return buf.Where(x => x.Relationship == 0).Select(x => (ulong)x.Mask)
                      .OrderBy(m => BitOperations.TrailingZeroCount(m)).ToList();
        }
        catch { return new List<ulong>(); }
    }
}
