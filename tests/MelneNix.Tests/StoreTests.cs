/*
 * The saved measurements: MeasurementStore as MainWindow uses it (save, load newest first, mark
 * uploaded, remove), with the detected settings kept beside the result, a damaged file and a
 * locked one.
 */
using MelneNix.Core;

namespace MelneNix.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test works on its own empty folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("melnenix-store").FullName;
    string FilePath => Path.Combine(_dir, "meresek.json");
    public void Dispose() => Directory.Delete(_dir, true);

    static SavedMeasurement Saved(string game) => new()
    {
        Result = new MeasurementResult("g.exe", game, true, 120, 80, 60, 30, 3600, 90, 40, 5.5, new int[32]),
        Settings = new DetectedSettings("2560x1440", "Ultra", "DLSS Quality", null, "igen", "src", "közepes", null),
        Modules = ["nvngx_dlss.dll"],
    };

    [Fact]
    public void Saves_loads_newest_first_marks_uploaded_and_removes()
    {
        var store = new MeasurementStore(FilePath);
        var first = Saved("Első");
        var second = Saved("Második");
        store.Add(first);
        store.Add(second);

        var list = store.Load();
        // Added second, Második loads first. The settings compare equal after the round trip, and
        // the modules are kept too.
        Assert.Equal(["Második", "Első"], list.Select(x => x.Result.Game));
        Assert.Equal(first.Settings, list[1].Settings);
        Assert.True(list[1].Settings!.Any);
        Assert.Equal(["nvngx_dlss.dll"], list[1].Modules);
        Assert.False(list[1].Uploaded);

        // An unknown id gives false. A fresh Load sees the mark, so it is written to the file.
        Assert.True(store.MarkUploaded(first.Id, DateTime.Now));
        Assert.False(store.MarkUploaded("nincs", DateTime.Now));
        Assert.True(store.Load().Single(x => x.Id == first.Id).Uploaded);

        Assert.True(store.Remove(second.Id));
        // A second remove of the same id finds nothing and gives false.
        Assert.False(store.Remove(second.Id));
        Assert.Equal([first.Id], store.Load().Select(x => x.Id));
    }

    [Fact]
    public void A_damaged_file_is_set_aside_and_reads_as_empty()
    {
        // The broken file is moved aside to the .bad name and reads as an empty list. Later adds
        // then start a new file.
        File.WriteAllText(FilePath, "{ nem json");
        var store = new MeasurementStore(FilePath);
        Assert.Empty(store.Load());
        Assert.True(File.Exists(FilePath + ".bad"));
        store.Add(Saved("Új"));
        Assert.Single(store.Load());
    }

    [Fact]
    public void A_file_that_can_be_neither_read_nor_set_aside_is_not_overwritten()
    {
        var store = new MeasurementStore(FilePath);
        store.Add(Saved("Régi"));
        var before = File.ReadAllText(FilePath);
        // A directory at the .bad path blocks setting the file aside, and the exclusive lock
        // blocks reading it. Load gives an empty list, while Add throws rather than writing over
        // the unread file, whose text stays the same.
        Directory.CreateDirectory(Path.Combine(FilePath + ".bad", "foglalt"));
        using (new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Empty(store.Load());
            Assert.ThrowsAny<IOException>(() => store.Add(Saved("Új")));
        }
        Assert.Equal(before, File.ReadAllText(FilePath));
    }
}
