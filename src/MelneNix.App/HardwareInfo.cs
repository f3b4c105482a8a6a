/*
 * Reads CPU, GPU, memory and mainboard details through WMI queries into a MachineInfo and derives
 * a machine fingerprint from them. Each hardware section runs in its own try block, so a failing
 * query leaves only its own fields empty. The board serial and GPU device ID stay in Extra only
 * long enough to build the fingerprint and are then removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>Hardver beolvasása WMI-vel (Win32_Processor/VideoController/PhysicalMemory/BaseBoard),
/// és egy gépazonosító ujjlenyomat. Nem ír semmit.</summary>
public static class HardwareInfo
{
    public static MachineInfo Detect()
    {
        var m = new MachineInfo();
        try { m.Cpu = Wmi("Win32_Processor", "Name").FirstOrDefault()?.Trim() ?? ""; } catch { }
        try
        {
            var gpus = Query("SELECT Name, DriverVersion, AdapterRAM, PNPDeviceID FROM Win32_VideoController").ToList();
            // Names containing NVIDIA, Radeon RX or Arc rank 1 and all others rank 0.
            // OrderByDescending is stable, so ties keep WMI order and the first listed adapter
            // wins.
            var best = gpus.OrderByDescending(g => (g["Name"]?.ToString() ?? "").Contains("NVIDIA") || (g["Name"]?.ToString() ?? "").Contains("Radeon RX") || (g["Name"]?.ToString() ?? "").Contains("Arc") ? 1 : 0).FirstOrDefault();
            if (best is not null) { m.Gpu = best["Name"]?.ToString() ?? ""; m.Driver = best["DriverVersion"]?.ToString() ?? ""; m.Extra["gpu_pnp"] = best["PNPDeviceID"]?.ToString() ?? ""; }
            if (gpus.Count > 1) m.Extra["tobbi_gpu"] = string.Join("; ", gpus.Where(g => g != best).Select(g => g["Name"]?.ToString()));
        }
        catch { }
        try
        {
            var rams = Query("SELECT Capacity, Speed, SMBIOSMemoryType FROM Win32_PhysicalMemory").ToList();
            ulong total = 0; uint speed = 0, type = 0;
            // Capacity is summed and the highest speed is kept, but the type comes from the last
            // module read.
            foreach (var r in rams) { total += Convert.ToUInt64(r["Capacity"] ?? 0u); speed = Math.Max(speed, Convert.ToUInt32(r["Speed"] ?? 0u)); type = Convert.ToUInt32(r["SMBIOSMemoryType"] ?? 0u); }
            string typeName = type switch { 26 => "DDR4", 34 => "DDR5", 24 => "DDR3", _ => "" };
            // For example, two 8 GiB modules at 3200 with type 26 give "16 GB DDR4-3200". An
            // unmapped type or a zero speed drops that part of the text.
            m.Ram = $"{Math.Round(total / (1024.0 * 1024 * 1024))} GB{(typeName != "" ? " " + typeName : "")}{(speed > 0 ? "-" + speed : "")}";
            m.Extra["ram_modulok"] = rams.Count.ToString();
        }
        catch { }
        try
        {
            var mb = Query("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard").FirstOrDefault();
            if (mb is not null) { m.Alaplap = $"{mb["Manufacturer"]} {mb["Product"]}".Trim(); m.Extra["alaplap_sn"] = mb["SerialNumber"]?.ToString() ?? ""; }
        }
        catch { }
        m.Extra["os"] = Environment.OSVersion.VersionString;
        // Ujjlenyomat: alaplap-sorozatszám + CPU név + GPU PNP-azonosító.
        var basis = $"{m.Extra.GetValueOrDefault("alaplap_sn")}|{m.Cpu}|{m.Extra.GetValueOrDefault("gpu_pnp")}";
        // The basis is hashed with SHA-256 and the first 32 of its 64 hex characters are kept. A
        // missing serial or PNP ID still hashes, as an empty segment between the separators.
        m.Ujjlenyomat = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis))).Substring(0, 32);
        m.Extra.Remove("alaplap_sn"); m.Extra.Remove("gpu_pnp");
        return m;
    }

    private static IEnumerable<string?> Wmi(string cls, string prop) => Query("SELECT " + prop + " FROM " + cls).Select(o => o[prop]?.ToString());
    /// <summary>
    /// Because this is an iterator, the searcher is disposed only when enumeration finishes or its
    /// enumerator is disposed, which ToList and FirstOrDefault both do.
    /// </summary>
    private static IEnumerable<ManagementBaseObject> Query(string q) { using var s = new ManagementObjectSearcher(q); foreach (ManagementBaseObject o in s.Get()) yield return o; }
}
