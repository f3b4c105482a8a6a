/*
 * Lays the text a user typed over the detected machine description, field by field. Each field is
 * passed through Clean and then Pick, so an empty or whitespace-only entry leaves the detected
 * value in place. When an override changes Cpu, Gpu, Ram or Alaplap, the detected value is kept in
 * Extra under an eredeti_ key. Driver and Ujjlenyomat are always copied from the detected
 * description.
 */
namespace MelneNix.Core;

/// <summary>
/// What the pilot has been shown is what gets sent: a custom name for a field takes that
/// field over entirely, and each such choice is recorded beside the reading it replaced -
/// correcting a misread part, such as an Intel CPU read as AMD, must not erase that it was one.
/// </summary>
public sealed class MachineNames
{
    /// <summary>A single line of free text - legible on a screen, and small enough that no
    /// profile grows without bound.</summary>
    private static string Clean(string s) => (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim() switch
    {
        var t when t.Length > 120 => t[..120],
        var t => t
    };

    /// <summary>The machine to upload: what the override holds where it holds anything, what
    /// was detected where it does not, and the driver and fingerprint alone - neither can be said
    /// in free text.</summary>
    public MachineInfo Apply(MachineInfo detected)
    {
        // Clean() trims, so the custom test and the sent value read the same string - whitespace
        // alone must neither take the field nor save as one.
        var nev = Pick(Nev, detected.Nev);
        // Nev has no eredeti_ entry. For the other fields, an override identical to the detected
        // text records nothing, because the comparisons below are by value.
        var cpu = Pick(Cpu, detected.Cpu);
        var gpu = Pick(Gpu, detected.Gpu);
        var ram = Pick(Ram, detected.Ram);
        var alaplap = Pick(Alaplap, detected.Alaplap);
        // The detected Extra is copied, so the keys added below never change the dictionary passed
        // in.
        var extra = new Dictionary<string, string>(detected.Extra);
        if (cpu != detected.Cpu) extra["eredeti_cpu"] = detected.Cpu;
        if (gpu != detected.Gpu) extra["eredeti_gpu"] = detected.Gpu;
        if (ram != detected.Ram) extra["eredeti_ram"] = detected.Ram;
        if (alaplap != detected.Alaplap) extra["eredeti_alaplap"] = detected.Alaplap;
        return new MachineInfo
        {
            Nev = nev, Cpu = cpu, Gpu = gpu, Ram = ram, Alaplap = alaplap,
            Driver = detected.Driver, Ujjlenyomat = detected.Ujjlenyomat,
            Extra = extra
        };
    }

    private static string Pick(string custom, string detected)
    {
        // "  \n " cleans to empty and keeps the detected value. A 200-character entry is sent as
        // its first 120 characters.
        var c = Clean(custom);
        return c.Length > 0 ? c : detected;
    }

    /// <summary>True when nothing at all has been typed: the override takes over nothing.</summary>
    public bool IsEmpty => Clean(Nev) + Clean(Cpu) + Clean(Gpu) + Clean(Ram)
                         + Clean(Alaplap) == "";

    /// <summary>The name the upload is filed under.</summary>
    public string Nev { get; set; } = "";
    /// <summary>
    /// Each field defaults to empty, which Pick treats as no override.
    /// </summary>
    public string Cpu { get; set; } = "";
    public string Gpu { get; set; } = "";
    public string Ram { get; set; } = "";
    public string Alaplap { get; set; } = "";
}
