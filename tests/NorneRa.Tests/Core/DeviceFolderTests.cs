/*
 * Builds a device folder in a new temp directory for each test. Each test reads and scans it with
 * one fixed profile, then checks the snapshot, its issues and the slot list built from it. The
 * editing test also makes a DeviceLayout from the snapshot, edits it, turns it into a SavePlan and
 * runs SaveExecutor on the same folder. It then scans again, so a pass shows the edits reached
 * disk.
 */
using NorneRa.Core.Devices;
using NorneRa.Core.Editing;
using NorneRa.Core.FoxCast;
using NorneRa.Core.Presentation;
using NorneRa.Core.Scanning;

namespace NorneRa.Tests.Core;

/// <summary>Reads, scans, edits and saves a device folder made in a temp directory.</summary>
public sealed class DeviceFolderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it with everything in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("nornera-core-").FullName;

    // Invented: no real profile refuses a sound format or uses this FOXCAST family.
    private static readonly DeviceProfile Profile = new()
    {
        Model = DeviceModel.X24,
        DisplayName = "Test caller",
        Remote = RemoteType.Tx1000,
        VolumeLabel = "TST",
        PlayableExtensions = [".wav", ".mp3"],
        UnsupportedExtensions = [".ogg"],
        FoxCastCommands = FoxCastCommandSets.FamilyB(),
    };

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private void Write(string name, string text = "RIFF") => File.WriteAllText(Path.Combine(_root, name), text);

    /// <summary>
    /// Reads and scans in one step; calling it again after a save gives a scan of only what is now
    /// on disk.
    /// </summary>
    private DeviceSnapshot Scan() => DeviceScanner.Scan(Profile, DeviceContentsReader.Read(Profile, _root));

    [Fact]
    public void Scan_reads_sounds_categories_and_sequences_and_flags_a_misnamed_file_and_a_refused_format()
    {
        Write("000 Coyote Howl.wav");
        Write("001 Red Fox.mp3");
        Write("002 Old Format.ogg");
        Write("Crow Fight.wav");
        // Coyote lists 000 and 007, and no 007 file exists, which is what raises
        // CategoryReferencesMissingSound.
        Write("categories.txt", "Coyote\r\n000\r\n007\r\nFox\r\n001\r\n");
        Write("S00 Morning.seq", "S 0\r\nS 1 2\r\nQ\r\n");

        var snapshot = Scan();

        // The .ogg still takes number 2, while Crow Fight.wav gets no number at all.
        Assert.Equal([0, 1, 2], snapshot.Sounds.Select(s => s.Number));
        Assert.Equal(["Coyote", "Fox"], snapshot.Categories!.Categories.Select(c => c.Name));
        Assert.Equal(3, Assert.Single(snapshot.FoxCasts).Script.Lines.Count);
        var codes = snapshot.Issues.Select(i => i.Code).ToList();
        Assert.Contains(IssueCode.UnnumberedAudioFile, codes);
        Assert.Contains(IssueCode.UnsupportedFormat, codes);
        Assert.Contains(IssueCode.CategoryReferencesMissingSound, codes);
        Assert.Equal("Crow Fight.wav", snapshot.Issues.Single(i => i.Code == IssueCode.UnnumberedAudioFile).File);
        Assert.Equal(SlotStatus.Unsupported, SlotList.Build(snapshot)[2].Status);
        // An .ogg brought in from a source file is refused as well: ToLayoutSound returns null and
        // its message names the profile's DisplayName, the extension and the file.
        Assert.Null(SourceImport.ToLayoutSound(Profile, SourceImport.Describe(Profile, "Old Call.ogg", 4), out var refusal));
        Assert.Equal("Test caller doesn't support .ogg files (\"Old Call.ogg\").", refusal);
    }

    [Fact]
    public void Scan_refuses_editing_when_two_files_share_a_number()
    {
        Write("004 One.wav");
        Write("004 Two.wav");

        var snapshot = Scan();

        Assert.Equal(IssueSeverity.Error, snapshot.Issues.Single(i => i.Code == IssueCode.DuplicateNumber).Severity);
        Assert.Equal(SlotStatus.DuplicateNumber, SlotList.Build(snapshot)[4].Status);
        // Two files at 004 make the folder uneditable: TryCreate gives no layout and its reason
        // names the number.
        Assert.Null(DeviceLayout.TryCreate(snapshot, out var reason));
        Assert.Contains("004", reason);
    }

    [Fact]
    public void Saved_edits_are_on_disk_and_in_the_next_scan()
    {
        Write("000 Coyote Howl.wav");
        Write("001 Red Fox.wav");
        Write("003 Crow.wav");
        Write("categories.txt", "Fox\r\n001\r\n");
        var source = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "src")).FullName, "Gray Fox.wav");
        File.WriteAllText(source, "RIFF");
        // The src folder sits inside the device folder, but Directory.GetFiles below lists only
        // the top level, so this copy of Gray Fox.wav is not counted.
        var layout = DeviceLayout.TryCreate(Scan(), out _)!;

        // Each edit returns null on success. CloseGaps moves Crow from 003 to 002, then inserting
        // at 1 pushes Red Fox to 002 and Crow to 003.
        Assert.Null(layout.RenameSound(0, "Lone Howl"));
        Assert.Null(layout.CloseGaps());
        Assert.Null(layout.InsertAt(1, [LayoutSound.FromSource(source, "Gray Fox", ".wav", 4)]));
        var plan = SavePlan.Build(layout);
        var result = SaveExecutor.Execute(Profile, _root, plan);

        Assert.True(result.Succeeded, result.Error);
        var names = Directory.GetFiles(_root, "*.wav").Select(Path.GetFileName).Order();
        Assert.Equal(["000 Lone Howl.wav", "001 Gray Fox.wav", "002 Red Fox.wav", "003 Crow.wav"], names);
        var rescanned = Scan();
        // categories.txt said Fox is 001; Red Fox is now 002, so the saved file must say 2.
        Assert.Equal([2], rescanned.Categories!.Categories.Single().SoundNumbers);
        Assert.Equal("Fox", CategoryTree.Build(rescanned)!.Single().Name);
    }
}
