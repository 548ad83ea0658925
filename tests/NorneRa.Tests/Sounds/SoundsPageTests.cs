/*
 * Runs the Sounds page against a device folder named FUR with sounds at 000, 001 and 003, plus a
 * separate source folder of sound files and a text file. The constructor wires
 * DeviceDetectionService, DeviceSession and SoundsViewModel for each test. LoadAsync connects the
 * drive and opens the Sound List, and every test calls it before touching the page. Tests then run
 * commands or call the page's selection, drag and drop methods. They read SlotRows and the page
 * texts and, after a save, the files left in the device folder.
 */
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Services;
using NorneRa.App.ViewModels;
using NorneRa.Core.Scanning;

namespace NorneRa.Tests.Sounds;

/// <summary>The Sounds page's jobs through <see cref="SoundsViewModel"/>, the real detection, session and core, on a
/// stand-in FUR holding three sounds and a gap, with a source folder of three sound files and a text file.</summary>
public sealed class SoundsPageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("nornera-sounds-").FullName;
    private readonly string _device;
    private readonly string _source;
    private readonly TestDialogs _dialogs = new();
    private readonly DeviceDetectionService _detection;
    private readonly DeviceSession _session;
    private readonly SoundsViewModel _vm;

    public SoundsPageTests()
    {
        _device = Directory.CreateDirectory(Path.Combine(_root, "FUR")).FullName;
        _source = Directory.CreateDirectory(Path.Combine(_root, "calls")).FullName;
        foreach (var name in new[] { "000 Coyote Howl.wav", "001 Red Fox.wav", "003 Crow.wav" })
            File.WriteAllText(Path.Combine(_device, name), "RIFF");
        // Old Call.ogg and notes.txt test which source files the page lists and which a drop
        // accepts.
        foreach (var name in new[] { "Gray Fox.wav", "Snow Goose.wav", "Old Call.ogg", "notes.txt" })
            File.WriteAllText(Path.Combine(_source, name), "RIFF");

        _detection = new DeviceDetectionService(_device);
        _session = new DeviceSession(_detection, _dialogs);
        // _source is the folder the source panel starts on.
        _vm = new SoundsViewModel(_session, _detection, _dialogs, _source);
    }

    public void Dispose()
    {
        _detection.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>Plugs the device in and shows the Sound List with the source folder read.</summary>
    private async Task LoadAsync()
    {
        await StandInDrive.ConnectAsync(_detection, _session);
        _vm.ShowSoundListCommand.Execute(null);
    }

    private static async Task Run(IAsyncRelayCommand command)
    {
        Assert.True(command.CanExecute(null));
        await command.ExecuteAsync(null);
    }

    /// <summary>
    /// Names of the first count slots in order, with Empty for a free slot.
    /// </summary>
    private string[] Names(int count) => _vm.SlotRows.Take(count).Select(r => r.Name).ToArray();

    private string[] DeviceFiles() => Directory.GetFiles(_device).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task Scan_shows_the_slots_the_summary_and_the_gap_in_a_list_that_toggles()
    {
        await LoadAsync();

        // Slot 002 has no file, so it shows Empty and raises a warning naming 002.
        Assert.Equal(["Coyote Howl", "Red Fox", "Empty", "Crow"], Names(4));
        Assert.Equal("3 sounds · no categories.txt", _vm.DeviceSummary);
        Assert.Contains(_vm.Issues, i => i.Severity == IssueSeverity.Warning && i.Message.Contains("002"));
        // The issue list starts collapsed; the toggle opens it, and its button then reads Hide.
        Assert.False(_vm.IsIssueListExpanded);
        _vm.ToggleIssueListCommand.Execute(null);
        Assert.True(_vm.IsIssueListExpanded);
        Assert.Equal("Hide", _vm.IssuesToggleText);
    }

    [Fact]
    public async Task Source_panel_lists_a_browsed_folder_filters_it_and_shows_the_device_sounds_tab()
    {
        await LoadAsync();
        var other = Directory.CreateDirectory(Path.Combine(_root, "more")).FullName;
        File.WriteAllText(Path.Combine(other, "Bobcat.wav"), "RIFF");

        _dialogs.Folder = other;
        await Run(_vm.BrowseSourceFolderCommand);
        Assert.Equal(["Bobcat.wav"], _vm.SourceFiles.Select(f => f.FileName));

        _dialogs.Folder = _source;
        await Run(_vm.BrowseSourceFolderCommand);
        // notes.txt is left out and the .ogg kept, in name order; the search for goose finds Snow
        // Goose, so matching ignores case.
        Assert.Equal(["Gray Fox.wav", "Old Call.ogg", "Snow Goose.wav"], _vm.SourceFiles.Select(f => f.FileName));
        _vm.SourceSearchText = "goose";
        Assert.Equal(["Snow Goose.wav"], _vm.SourceFiles.Select(f => f.FileName));
        _vm.SourceSearchText = "zebra";
        Assert.Equal("No files match your search.", _vm.SourceEmptyText);

        _vm.ShowDeviceSoundsTabCommand.Execute(null);
        Assert.True(_vm.IsShowingDeviceSoundsTab);
        // The device sounds tab lists only used numbers, skipping the gap at 002.
        Assert.Equal([0, 1, 3], _vm.DeviceSounds.Select(s => s.Number));
    }

    [Fact]
    public async Task Selected_files_insert_at_the_selected_slot_and_dropped_files_where_they_land()
    {
        await LoadAsync();
        // Selects Gray Fox and Old Call; with slot 001 selected, the button text counts both.
        _vm.SetSelectedSourceFiles(_vm.SourceFiles.Where(f => f.FileName != "Snow Goose.wav"));
        _vm.SelectedSlot = _vm.SlotRows[1];

        Assert.Equal("Insert 2 files at 001", _vm.InsertButtonText);
        await Run(_vm.InsertCommand);

        // The two files take 001 and 002 and Red Fox moves to 003. The empty 002 absorbs one of
        // the two shifts, so Crow only moves from 003 to 004.
        Assert.Equal(["Coyote Howl", "Gray Fox", "Old Call", "Red Fox", "Crow"], Names(5));
        Assert.True(_vm.SlotRows[1].IsNew);

        // notes.txt is dropped with Snow Goose but gets no slot; Snow Goose goes in at 000, the
        // slot it landed on, and every sound moves down one.
        await _vm.DropPathsOnSlotAsync([Path.Combine(_source, "Snow Goose.wav"), Path.Combine(_source, "notes.txt")], 0);
        Assert.Equal(["Snow Goose", "Coyote Howl", "Gray Fox", "Old Call", "Red Fox", "Crow"], Names(6));
    }

    [Fact]
    public async Task A_sound_moves_up_down_and_by_dragging()
    {
        await LoadAsync();
        _vm.SelectedSlot = _vm.SlotRows[0];

        await Run(_vm.MoveDownCommand);
        Assert.Equal(["Red Fox", "Coyote Howl"], Names(2));
        // The selection follows the moved sound to slot 1.
        Assert.Equal(1, _vm.SelectedSlot?.Number);
        await Run(_vm.MoveUpCommand);
        Assert.Equal(["Coyote Howl", "Red Fox"], Names(2));

        // Dragging Crow from 003 onto slot 000 puts it first and shifts the others down one, and
        // the row notes where it came from.
        Assert.True(_vm.CanDragSlot(_vm.SlotRows[3]) && _vm.CanDropSlotOn(3, _vm.SlotRows[0]));
        await _vm.MoveSlotAsync(3, 0);
        Assert.Equal(["Crow", "Coyote Howl", "Red Fox"], Names(3));
        Assert.Equal("was 003", _vm.SlotRows[0].MovedFromText);
    }

    [Fact]
    public async Task Remove_rename_with_a_refused_name_close_gaps_and_remove_all()
    {
        await LoadAsync();
        _vm.SelectedSlot = _vm.SlotRows[0];
        _dialogs.Text = "Coyote/Howl";
        await Run(_vm.RenameCommand);
        // The slash is refused with a message, and the name is left as it was.
        Assert.Equal("Name can't contain '/'.", Assert.Single(_dialogs.Messages));
        Assert.Equal("Coyote Howl", _vm.SlotRows[0].Name);

        _dialogs.Text = "Lone Howl";
        await Run(_vm.RenameCommand);
        Assert.True(_vm.SlotRows[0].IsRenamed);

        _vm.SelectedSlot = _vm.SlotRows[1];
        await Run(_vm.RemoveCommand);
        // Removing Red Fox leaves 001 empty beside the existing gap at 002.
        Assert.Equal(["Lone Howl", "Empty", "Empty", "Crow"], Names(4));

        await Run(_vm.CloseGapsCommand);
        // Closing gaps moves Crow up to 001; the empty slots left at the end are not gaps, so
        // HasClosableGaps turns false.
        Assert.Equal(["Lone Howl", "Crow", "Empty"], Names(3));
        Assert.False(_vm.HasClosableGaps);

        await Run(_vm.RemoveAllSoundsCommand);
        Assert.All(_vm.SlotRows, r => Assert.True(r.IsEmpty));
        // With no sounds left, the command disables itself.
        Assert.False(_vm.RemoveAllSoundsCommand.CanExecute(null));
    }

    [Fact]
    public async Task Save_writes_the_plan_and_rescans_discard_and_rescan_drop_edits()
    {
        await LoadAsync();
        _vm.SetSelectedSourceFiles(_vm.SourceFiles.Where(f => f.FileName == "Gray Fox.wav"));
        // Slot 002 is the gap, so Gray Fox fills it without moving Crow, and the saved folder
        // holds four numbered files.
        _vm.SelectedSlot = _vm.SlotRows[2];
        await Run(_vm.InsertCommand);
        _vm.SelectedSlot = _vm.SlotRows[0];
        _dialogs.Text = "Lone Howl";
        await Run(_vm.RenameCommand);

        await Run(_vm.SaveCommand);
        Assert.Equal(["000 Lone Howl.wav", "001 Red Fox.wav", "002 Gray Fox.wav", "003 Crow.wav"], DeviceFiles());
        Assert.False(_vm.IsDirty);
        Assert.Equal("4 sounds · no categories.txt", _vm.DeviceSummary);
        Assert.StartsWith("Saved to the FUR", _vm.LastSaveMessage);
        _vm.DismissLastSaveMessageCommand.Execute(null);
        Assert.False(_vm.HasLastSaveMessage);

        _vm.SelectedSlot = _vm.SlotRows[1];
        await Run(_vm.RemoveCommand);
        // Discard undoes the unsaved removal of Red Fox and clears IsDirty.
        await Run(_vm.DiscardChangesCommand);
        Assert.Equal("Red Fox", _vm.SlotRows[1].Name);
        Assert.False(_vm.IsDirty);

        await Run(_vm.RemoveAllSoundsCommand);
        // Added on disk while the page holds an unsaved remove-all; the rescan drops that edit and
        // reads the folder, Bobcat included at 004.
        File.WriteAllText(Path.Combine(_device, "004 Bobcat.wav"), "RIFF");
        await Run(_vm.RescanCommand);
        Assert.Equal(["Lone Howl", "Red Fox", "Gray Fox", "Crow", "Bobcat"], Names(5));
    }

    [Fact]
    public async Task Radio_channel_is_written_to_the_unit_and_a_channel_out_of_range_is_refused()
    {
        await LoadAsync();
        Assert.True(_vm.SupportsRadioChannel);

        _dialogs.Text = "16";
        await Run(_vm.SetRadioChannelCommand);
        // 16 is one past the channel range of 0 to 15.
        Assert.Equal("Enter a whole number from 0 to 15.", Assert.Single(_dialogs.Messages));

        _dialogs.Text = "7";
        await Run(_vm.SetRadioChannelCommand);
        // The channel is in settings/settings.dat under the device folder right after the command,
        // with no save run.
        Assert.Contains("ADDR 7", File.ReadAllText(Path.Combine(_device, "settings", "settings.dat")));
        Assert.Equal("Set channel (7)", _vm.SetRadioChannelText);
    }
}
