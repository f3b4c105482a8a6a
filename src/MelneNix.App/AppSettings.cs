/*
 * Persists user preferences as indented JSON and a login token encrypted with Windows DPAPI, both
 * under a MelneNix folder in the roaming AppData profile. Load and LoadToken never throw; they
 * fall back to defaults or null. Save and SaveToken create the folder before writing. The settings
 * and the token live in separate files, so clearing the token leaves the preferences untouched.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>Helyi beállítások + mentett token (Windows DPAPI-jal titkosítva). A szerver URL
/// a <c>%AppData%\MelneNix\beallitasok.json</c>-ban átírható.</summary>
public sealed class AppSettings
{
    public string ServerUrl { get; set; } = "https://bench-server.example";
    public bool Subscriber { get; set; } = false;
    public bool LiveSend { get; set; } = false;
    public bool MachineConfirmed { get; set; } = false;   // az admin jóváhagyta ezt a gépet
    public bool TutorialSeen { get; set; } = false;       // az útmutató már lefutott (egyszeri)
    public bool OverlayVisible { get; set; } = true;      // benchmark alatt mutassa-e a hardver-átfedést (OSD)
    public bool SchedulePublish { get; set; } = false;    // automatikus időzített publikálás
    public bool StartWithWindows { get; set; } = false;   // indítás Windows-bejelentkezéskor
    public MachineNames Names { get; set; } = new();      // gép- és hardverelem-nevek
    public string GpuChoice { get; set; } = "auto";       // választott GPU ("auto" = automatikus)
    public string GpuVendor { get; set; } = "auto";       // GPU gyártó ("auto" = automatikus)
    public string OverlayCorner { get; set; } = "BalFent";  // az átfedés sarka
    public double OverlayScale { get; set; } = 1.0;        // a szöveg mérete az átfedésben
    public OverlayLayout Layout { get; set; } = OverlayLayout.Default();   // az átfedés elrendezése

    internal static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelneNix");
    private static string FilePath => Path.Combine(Dir, "beallitasok.json");
    private static string TokenPath => Path.Combine(Dir, "token.dat");

    /// <summary>
    /// Any failure, such as a missing file or malformed JSON, yields a fresh instance with the
    /// property defaults above.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            // A JSON null can overwrite the initialised Layout and Names, so both are restored
            // here, and Layout goes through Normalize on every load.
            s.Layout = (s.Layout ?? OverlayLayout.Default()).Normalize();
            s.Names ??= new MachineNames();
            return s;
        }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // Every public property is serialised, so a property added to this class also appears in
        // the saved file.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static string? LoadToken()
    {
        try
        {
            var protectedBytes = File.ReadAllBytes(TokenPath);
            // CurrentUser scope means only the same Windows account can decrypt the file. A
            // missing, corrupted or foreign file ends in the catch and returns null.
            var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch { return null; }
    }

    public static void SaveToken(string? token)
    {
        Directory.CreateDirectory(Dir);
        // Passing null signs out by removing the token file, and a failed delete is ignored.
        if (token is null) { try { File.Delete(TokenPath); } catch { } return; }
        var raw = Encoding.UTF8.GetBytes(token);
        File.WriteAllBytes(TokenPath, ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
    }
}
