/*
 * Settings detection as MainWindow.Detect calls it: GameSettingsDetector.Detect over a temporary
 * folder given as the roots, for each known place and format, and for an unknown game.
 */
using MelneNix.Core;

namespace MelneNix.Tests;

public sealed class SettingsDetectTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary folder.
    /// Dispose deletes it with everything inside.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("melnenix-roots").FullName;
    readonly SettingsRoots _roots;
    readonly List<string> _notes = [];

    /// <summary>
    /// The three folders under the temporary root are passed to the detector in place of the
    /// machine's own local data, documents and Steam folders.
    /// </summary>
    public SettingsDetectTests() => _roots = new(Path.Combine(_root, "Local"), Path.Combine(_root, "Docs"), Path.Combine(_root, "Steam"));
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Writes the text to the path built from the parts under the root, creating any missing
    /// folders. It returns the full path so tests can look for it in the notes.
    /// </summary>
    string Put(string text, params string[] parts)
    {
        var path = Path.Combine([_root, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Builds a keyed-values text with the width, height and an msaa_samples value of 4.
    /// </summary>
    static string Cs2(int w, int h) => $"\"video.cfg\"\n{{\n\t\"setting.defaultres\"\t\t\"{w}\"\n\t\"setting.defaultresheight\"\t\t\"{h}\"\n\t\"setting.msaa_samples\"\t\t\"4\"\n}}\n";

    [Fact]
    public void Cs2_reads_the_newest_file_of_the_steam_accounts()
    {
        var old = Put(Cs2(1280, 720), "Steam", "userdata", "111", "730", "local", "cfg", "cs2_video.txt");
        // The older account's file is dated back a day. The later write time decides which
        // account's file is read, not the folder name.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1));
        var fresh = Put(Cs2(2560, 1440), "Steam", "userdata", "222", "730", "local", "cfg", "cs2_video.txt");

        var d = GameSettingsDetector.Detect("cs2.exe", "Counter-Strike 2", _roots, _notes)!;
        Assert.Equal("2560x1440", d.Resolution);
        // The msaa value, which has no field of its own, ends up in Note. The notes name the file
        // that was read.
        Assert.Equal("msaa_samples=4", d.Note);
        Assert.Contains(_notes, n => n.Contains(fresh));
    }

    [Fact]
    public void Cyberpunk_and_rockstar_files_are_read_from_their_places()
    {
        Put("""
            {"data":[{"options":[{"name":"Resolution","value":"3840x2160"},{"name":"QualityPreset","value":"High"},
            {"name":"DLSS","value":"Quality"},{"name":"DLSSFrameGen","value":true},{"name":"RayTracing","value":false}]}]}
            """, "Local", "CD Projekt Red", "Cyberpunk 2077", "UserSettings.json");
        var cp = GameSettingsDetector.Detect("Cyberpunk2077.exe", "Cyberpunk 2077", _roots)!;
        // Options are found by name. The DLSS value becomes "DLSS Quality", the true
        // frame-generation flag becomes "True", and the false ray-tracing value gives null.
        Assert.Equal(("3840x2160", "High", "DLSS Quality", "True", null), (cp.Resolution, cp.Preset, cp.Upscaler, cp.FrameGen, cp.RayTracing));

        // Width and height come from the value attributes. GTA V reads settings.xml from its
        // Documents folder, and RDR2 reads Settings/system.xml.
        Put("<Settings><ScreenWidth value=\"1920\" /><ScreenHeight value=\"1080\" /></Settings>", "Docs", "Rockstar Games", "GTA V", "settings.xml");
        Put("<Settings><ScreenWidth value=\"2560\" /><ScreenHeight value=\"1080\" /></Settings>", "Docs", "Rockstar Games", "Red Dead Redemption 2", "Settings", "system.xml");
        Assert.Equal("1920x1080", GameSettingsDetector.Detect("GTA5.exe", "GTA V", _roots)!.Resolution);
        Assert.Equal("2560x1080", GameSettingsDetector.Detect("RDR2.exe", "Red Dead Redemption 2", _roots)!.Resolution);
    }

    [Fact]
    public void Unreal_projects_are_matched_by_the_exe_stem_or_the_game_name()
    {
        // All four sg. values at 3 map to Ultra. The resolution comes from ResolutionSizeX and
        // ResolutionSizeY.
        var ini = "[ScalabilityGroups]\nsg.ViewDistanceQuality=3\nsg.ShadowQuality=3\nsg.TextureQuality=3\nsg.EffectsQuality=3\n"
                  + "[/Script/FortniteGame.FortGameUserSettings]\nResolutionSizeX=2560\nResolutionSizeY=1440\n";
        Put(ini, "Local", "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
        var d = GameSettingsDetector.Detect("FortniteClient-Win64-Shipping.exe", "FortniteClient-Win64-Shipping", _roots, _notes)!;
        Assert.Equal(("2560x1440", "Ultra"), (d.Resolution, d.Preset));

        Put(ini, "Local", "Hogwarts Legacy", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini");
        // The exe stem HL-Win64-Shipping names no folder here, so the file is found through the
        // game name.
        Assert.Equal("Ultra", GameSettingsDetector.Detect("HL-Win64-Shipping.exe", "Hogwarts Legacy", _roots)!.Preset);
    }

    [Fact]
    public void An_unknown_game_gives_null_and_a_note()
    {
        // An unknown game gives null and adds exactly one note.
        Assert.Null(GameSettingsDetector.Detect("valami.exe", "Valami", _roots, _notes));
        Assert.Single(_notes);
    }
}
