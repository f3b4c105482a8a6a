/*
 * Turns the text of game settings files into DetectedSettings results, with one parser per format:
 * Unreal-style INI, CS2 key/value text, Rockstar XML and Cyberpunk JSON. The INI and CS2 parsers
 * first build a case-insensitive key/value dictionary and read integers through TryInt. The JSON
 * parser flattens the document into name/value pairs with Walk and then searches those pairs.
 * Every parser returns null when nothing usable was found, and resolutions below 640x360 are
 * discarded. GameSettingsDetector holds helpers for normalising names and picking the newest of
 * several candidate files.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelneNix.Core;

/// <summary>
/// Egy beállításfájlból kiolvasott értékek; Source a fájl fajtája, Reliability a megbízhatósága.
/// </summary>
public sealed record DetectedSettings(
    string? Resolution, string? Preset, string? Upscaler, string? FrameGen, string? RayTracing,
    string Source, string Reliability, string? Note)
{
    /// <summary>Adott-e a fájl bármit: az öt érték egyikét vagy megjegyzést.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Any => Resolution != null || Preset != null || Upscaler != null || FrameGen != null
                       || RayTracing != null || Note != null;
}

/// <summary>
/// A mappák, ahol a játékok a beállításaikat tartják: helyi alkalmazásadatok, dokumentumok, Steam.
/// </summary>
public sealed record SettingsRoots(string LocalAppData, string Documents, string Steam)
{
    /// <summary>Az aktuális felhasználó mappái; a Steam a szokásos telepítési helyén.</summary>
    public static SettingsRoots FromEnvironment() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
}

/// <summary>
/// Ismert beállításfájl-formátumok (Unreal, CS2, Rockstar, Cyberpunk) értelmezése.
/// </summary>
public static class SettingsParsers
{
    /// <summary>
    /// Indexed by a rounded average quality level from 0 to 4, so the array must hold exactly five
    /// entries.
    /// </summary>
    static readonly string[] PresetNames = { "Low", "Medium", "High", "Ultra", "Max / Extrém" };

    public static DetectedSettings? ParseUnreal(string ini)
    {
        var kv = ParseIni(ini);
        string? res = null;
        int w, h;
        // ResolutionSizeX/Y is tried first; the DesiredScreen pair is used only when that pair is
        // missing, unparsable or below 640x360.
        if (TryInt(kv, "ResolutionSizeX", out w) && TryInt(kv, "ResolutionSizeY", out h) && w >= 640 && h >= 360)
            res = $"{w}x{h}";
        else if (TryInt(kv, "DesiredScreenWidth", out w) && TryInt(kv, "DesiredScreenHeight", out h) && w >= 640 && h >= 360)
            res = $"{w}x{h}";

        var levels = new List<int>();
        foreach (var q in new[] { "ViewDistanceQuality", "AntiAliasingQuality", "ShadowQuality", "GlobalIlluminationQuality",
                     "ReflectionQuality", "PostProcessQuality", "TextureQuality", "EffectsQuality", "FoliageQuality", "ShadingQuality" })
            if (TryInt(kv, "sg." + q, out var v) && v >= 0 && v <= 4) levels.Add(v);

        string? preset = null, note = null;
        // A preset is named only when at least four groups were read. A spread of 2 or more gives
        // "Egyéni"; otherwise the average is rounded, so 3,3,3,2 averages 2.75 and gives "Ultra",
        // and an average of 2.5 rounds away from zero to 3.
        if (levels.Count >= 4)
        {
            int min = levels.Min();
            preset = levels.Max() - min >= 2
                ? "Egyéni"
                : PresetNames[(int)Math.Round(levels.Average(), MidpointRounding.AwayFromZero)];
            note = "minőségi csoportok: " + string.Join("/", levels);
        }
        // A scale of 0, or of 100 and above, is not reported; the scale text is appended to any
        // existing note after a separator.
        if (TryInt(kv, "sg.ResolutionQuality", out var scale) && scale > 0 && scale < 100)
            note = $"{note}{(note == null ? "" : " · ")}felbontás-skála {scale}%";

        var r = new DetectedSettings(res, preset, null, null, null, "Unreal Engine beállításfájl", "közepes", note);
        return r.Any ? r : null;
    }

    public static DetectedSettings? ParseCs2(string vdf)
    {
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Matches lines of the form "key" "value"; a key that appears twice keeps its last value.
        foreach (Match m in Regex.Matches(vdf, @"^\s*""([^""]+)""\s+""([^""]*)""", RegexOptions.Multiline))
            kv[m.Groups[1].Value] = m.Groups[2].Value;

        string? res = null;
        if (TryInt(kv, "setting.defaultres", out var w) && TryInt(kv, "setting.defaultresheight", out var h) && w >= 640 && h >= 360)
            res = $"{w}x{h}";

        var extras = new List<string>();
        // Keys are reported without their "setting." prefix, e.g. "msaa_samples=4".
        foreach (var key in new[] { "setting.msaa_samples", "setting.shaderquality", "setting.gpu_mem_level", "setting.r_texturefilteringquality" })
            if (kv.TryGetValue(key, out var v)) extras.Add(key.Replace("setting.", "") + "=" + v);

        var r = new DetectedSettings(res, null, null, null, null, "cs2_video.txt", "közepes",
            extras.Count > 0 ? string.Join(", ", extras) : null);
        return r.Any ? r : null;
    }

    public static DetectedSettings? ParseRockstar(string xml)
    {
        var mw = Regex.Match(xml, @"<ScreenWidth\s+value=""(\d+)""", RegexOptions.IgnoreCase);
        var mh = Regex.Match(xml, @"<ScreenHeight\s+value=""(\d+)""", RegexOptions.IgnoreCase);
        if (!mw.Success || !mh.Success) return null;
        int w = int.Parse(mw.Groups[1].Value);
        int h = int.Parse(mh.Groups[1].Value);
        if (w < 640 || h < 360) return null;
        return new DetectedSettings($"{w}x{h}", null, null, null, null, "Rockstar beállításfájl", "közepes", null);
    }

    public static DetectedSettings? ParseCyberpunk(string json, out List<string> optionNames)
    {
        // Assigned before parsing so that the out list is empty rather than unassigned when the
        // JSON is malformed.
        optionNames = new List<string>();
        var items = new List<(string Name, string Value)>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            Walk(doc.RootElement, items);
        }
        catch (JsonException)
        {
            return null;
        }

        // Every collected pair is exposed as name=value text, whether or not the checks below
        // recognise it.
        optionNames = items.Select(o => o.Name + "=" + o.Value).ToList();

        // FirstOrDefault on a tuple yields a default whose Name and Value are null, so a missing
        // match leaves res or preset null.
        string? res = items.FirstOrDefault(o => o.Name.Equals("Resolution", StringComparison.OrdinalIgnoreCase)
                                                && Regex.IsMatch(o.Value, @"^\d{3,5}x\d{3,5}$")).Value;
        // Options whose names contain DLSS are skipped so that an upscaler preset is not taken as
        // the quality preset.
        string? preset = items.FirstOrDefault(o => o.Name.Contains("Preset", StringComparison.OrdinalIgnoreCase)
                                                   && o.Value.Length > 0 && !IsOff(o.Value)
                                                   && !o.Name.Contains("DLSS", StringComparison.OrdinalIgnoreCase)).Value;

        string? upscaler = null;
        // Array order sets priority: an active DLSS option wins over FSR, then XeSS. Names
        // containing "Frame" are skipped so that frame generation is not reported as the upscaler.
        // The result joins the tech with the option value, e.g. "DLSS Quality".
        foreach (var tech in new[] { "DLSS", "FSR", "XeSS" })
        {
            var hit = items.FirstOrDefault(x => x.Name.Contains(tech, StringComparison.OrdinalIgnoreCase)
                                                && !x.Name.Contains("Frame", StringComparison.OrdinalIgnoreCase)
                                                && !IsOff(x.Value));
            if (hit.Name != null)
            {
                upscaler = (tech + " " + hit.Value).Trim();
                break;
            }
        }

        // Each pattern allows one optional character between the words, so "FrameGen", "frame_gen"
        // and "Frame Gen" all match. Ray tracing is reported only as present, not by its value.
        var frameGen = items.FirstOrDefault(x => Regex.IsMatch(x.Name, "frame.?gen", RegexOptions.IgnoreCase) && !IsOff(x.Value));
        var rayTracing = items.FirstOrDefault(x => Regex.IsMatch(x.Name, "ray.?trac", RegexOptions.IgnoreCase) && !IsOff(x.Value));

        var r = new DetectedSettings(res, preset, upscaler,
            frameGen.Name != null ? frameGen.Value : null,
            rayTracing.Name != null ? "igen" : null,
            "Cyberpunk UserSettings.json", "kísérleti", null);
        return r.Any ? r : null;
    }

    /// <summary>Bejárja a JSON-t és összegyűjti a „name"/„value" párokat.</summary>
    static void Walk(JsonElement e, List<(string Name, string Value)> acc)
    {
        // Traverses depth-first in document order. An object holding a string "name" and a "value"
        // is recorded, and its children are still visited, so nested pairs are collected too.
        // Non-string values keep their JSON text, so a number 0 becomes "0", which IsOff treats as
        // off.
        if (e.ValueKind == JsonValueKind.Object)
        {
            if (e.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && e.TryGetProperty("value", out var value))
                acc.Add((name.GetString() ?? "",
                         value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString()));
            foreach (var p in e.EnumerateObject()) Walk(p.Value, acc);
        }
        else if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in e.EnumerateArray()) Walk(item, acc);
        }
    }

    static Dictionary<string, string> ParseIni(string ini)
    {
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' alone handles CRLF text because Trim removes the trailing '\r'.
        // Section names are not kept, so equal keys in different sections overwrite each other.
        // Lines starting with '=' are ignored, and surrounding quotes are stripped from values.
        foreach (var raw in ini.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';' or '[') continue;
            int eq = line.IndexOf('=');
            if (eq > 0) kv[line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"');
        }
        return kv;
    }

    static bool TryInt(Dictionary<string, string> kv, string key, out int v)
    {
        v = 0;
        // Only the part before the first '.' is parsed, so "1920.000" reads as 1920; v is 0 when
        // the key is missing or unparsable.
        return kv.TryGetValue(key, out var s)
               && int.TryParse(s.Split('.')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>
    /// Matching is exact, so values such as "OFF" or "disabled" count as on.
    /// </summary>
    internal static bool IsOff(string v)
        => v is "0" or "Off" or "off" or "false" or "False" or "None" or "Disabled" or "";
}

/// <summary>
/// Játék-beállításfájlok keresése és olvasása — best-effort, csak meglévő formátumokkal.
/// </summary>
public static class GameSettingsDetector
{
    /// <summary>
    /// Lower-cases the text and drops every character outside a-z and 0-9, so "Cyberpunk 2077"
    /// becomes "cyberpunk2077"; accented letters are dropped as well.
    /// </summary>
    static string Norm(string s) => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]", "");

    /// <summary>
    /// Paths that do not exist are skipped; returns the most recently written of the remaining
    /// files, or null if none remain.
    /// </summary>
    static string? Newest(IEnumerable<string> files)
        => files.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

    /// <summary>
    /// Finds the game's settings file under the roots, reads the newest candidate with the
    /// matching parser and notes which file was read, or that none was found. Unknown exes are
    /// looked up as Unreal Engine projects whose folder matches the game's name or the exe's stem.
    /// </summary>
    public static DetectedSettings? Detect(string exe, string game, SettingsRoots roots, List<string>? notes = null)
    {
        var stem = Path.GetFileNameWithoutExtension(exe);
        var rockstar = Path.Combine(roots.Documents, "Rockstar Games");
        var (gameKey, stemKey) = (Norm(game), Norm(stem));
        (IEnumerable<string> files, Func<string, DetectedSettings?> parse) place = stem.ToLowerInvariant() switch
        {
            "cs2" => (Dirs(Path.Combine(roots.Steam, "userdata"))
                          .Select(d => Path.Combine(d, "730", "local", "cfg", "cs2_video.txt")), SettingsParsers.ParseCs2),
            "cyberpunk2077" => ([Path.Combine(roots.LocalAppData, "CD Projekt Red", "Cyberpunk 2077", "UserSettings.json")],
                                text => SettingsParsers.ParseCyberpunk(text, out _)),
            "gta5" => ([Path.Combine(rockstar, "GTA V", "settings.xml")], SettingsParsers.ParseRockstar),
            "rdr2" => ([Path.Combine(rockstar, "Red Dead Redemption 2", "Settings", "system.xml")], SettingsParsers.ParseRockstar),
            _ => (Dirs(roots.LocalAppData).Where(d => Matches(Path.GetFileName(d), gameKey, stemKey))
                      .SelectMany(d => new[] { "Windows", "WindowsClient", "WindowsNoEditor" }
                          .Select(p => Path.Combine(d, "Saved", "Config", p, "GameUserSettings.ini"))),
                  SettingsParsers.ParseUnreal),
        };
        var file = Newest(place.files);
        if (file == null)
        {
            notes?.Add("Nem található beállításfájl ehhez: " + exe);
            return null;
        }
        notes?.Add("Beállításfájl: " + file);
        return place.parse(File.ReadAllText(file));
    }

    /// <summary>
    /// An Unreal project folder matches when its name, without a trailing "Game", starts the
    /// game's name or the exe's stem (both already through Norm): FortniteGame fits
    /// FortniteClient-Win64-Shipping.
    /// </summary>
    static bool Matches(string folder, string gameKey, string stemKey)
    {
        var key = Norm(folder);
        if (key.EndsWith("game")) key = key[..^4];
        return key.Length > 0 && (gameKey.StartsWith(key) || stemKey.StartsWith(key));
    }

    static string[] Dirs(string path) => Directory.Exists(path) ? Directory.GetDirectories(path) : [];
}
