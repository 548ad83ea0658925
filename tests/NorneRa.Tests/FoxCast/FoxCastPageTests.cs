/*
 * Drives the FOXCAST page as a user would, through FoxCastViewModel commands. Each test builds a
 * device folder holding two silent WAVs and one sequence file. It connects the folder through
 * DeviceDetectionService, DeviceSession and StandInDrive.ConnectAsync, then reads the page's lists
 * and texts. TestDialogs answers prompts from Text and Choice set before a command and records
 * Messages and Question for the asserts. Open must run before any command, because it creates the
 * detection, the session and the page and selects the first sequence.
 */
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Services;
using NorneRa.App.ViewModels;
using NorneRa.Tests.Sounds;

namespace NorneRa.Tests.FoxCast;

/// <summary>The FOXCAST page's jobs through <see cref="FoxCastViewModel"/>, the real detection, session and core, on a
/// stand-in X24 holding two sounds (2 s and 3 s) and "S00 Morning.seq", whose last line comes after its ending.</summary>
public sealed class FoxCastPageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("nornera-foxcast-").FullName;
    /// <summary>
    /// Not readonly because Open may move the folder to a new name.
    /// </summary>
    private string _device;
    private readonly TestDialogs _dialogs = new();
    /// <summary>
    /// Null until Open runs, which Dispose allows for.
    /// </summary>
    private DeviceDetectionService? _detection;

    public FoxCastPageTests()
    {
        _device = Directory.CreateDirectory(Path.Combine(_root, "X24")).FullName;
        Wav("000 Coyote Howl.wav", 2);
        Wav("001 Fox Squall.wav", 3);
        // Sets level 20, plays sound 0, pauses 5, quits, then plays sound 1 after the quit; that
        // last line is the one the page flags as ignored.
        Write("S00 Morning.seq", "V 20\r\nS 0\r\nP 5\r\nQ\r\nS 1\r\n");
    }

    public void Dispose()
    {
        _detection?.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private void Write(string name, string text) => File.WriteAllText(Path.Combine(_device, name), text);

    /// <summary>A silent WAV, 8 kHz 8-bit mono: a second is 8000 bytes.</summary>
    private void Wav(string name, int seconds)
    {
        using var w = new BinaryWriter(File.Create(Path.Combine(_device, name)));
        // At 8000 one-byte samples a second, two seconds make a data chunk of 16000 bytes.
        var size = 8000 * seconds;
        // The RIFF size counts everything after its own field: the 4-byte WAVE tag, the 8+16-byte
        // fmt chunk and the 8-byte data header, hence 36 + size. The fmt fields that follow are
        // format 1 (PCM) and one channel.
        w.Write("RIFF"u8); w.Write(36 + size); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate 8000 and block align 1 follow from 8000 Hz, one channel, 8 bits; the run-time
        // texts the tests expect rest on these durations.
        w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8); w.Write("data"u8); w.Write(size);
        w.Write(new byte[size]);
    }

    /// <summary>Plugs the device in as the model <paramref name="label"/> names into a new page, with S00 selected
    /// where the model has sequences.</summary>
    private async Task<FoxCastViewModel> Open(string label = "X24")
    {
        // Tests choose a model by the folder's name, so the X24 folder is moved to the label
        // before detection starts.
        if (label != "X24")
        {
            var renamed = Path.Combine(_root, label);
            Directory.Move(_device, renamed);
            _device = renamed;
        }
        _detection = new DeviceDetectionService(_device);
        var session = new DeviceSession(_detection, _dialogs);
        var vm = new FoxCastViewModel(session, _dialogs);
        // Sequences is only filled once the drive is connected, which the selection below needs.
        await StandInDrive.ConnectAsync(_detection, session);
        // FirstOrDefault leaves the selection null on a model whose page lists no sequences.
        vm.SelectedSequence = vm.Sequences.FirstOrDefault();
        return vm;
    }

    private static async Task Run(IAsyncRelayCommand command, object? parameter = null)
    {
        // A command the page has disabled fails the test here instead of being executed.
        Assert.True(command.CanExecute(parameter));
        await command.ExecuteAsync(parameter);
    }

    private static PaletteItemViewModel Palette(IEnumerable<PaletteItemViewModel> items, string letter) =>
        items.Single(p => p.Spec.Letter == letter);

    [Fact]
    public async Task A_model_without_foxcast_shows_why_instead_of_the_editor()
    {
        var vm = await Open("XR6");

        Assert.True(vm.ShowUnsupported);
        Assert.False(vm.ShowEditor);
        Assert.Equal("The XR6 doesn't support FOXCAST sequences.", vm.UnsupportedMessage);
    }

    [Fact]
    public async Task The_list_shows_every_slot_and_counts_the_sequences()
    {
        Write("S02 Dusk.seq", "V 10\r\nS 1\r\nR\r\n");
        var vm = await Open();

        // Empty slots are listed between used ones, so S01 shows as Empty; the summary counts only
        // the two used slots of 20.
        Assert.Equal(["S00 Morning", "S01 Empty", "S02 Dusk"], vm.Sequences.Take(3).Select(r => $"{r.SlotText} {r.Name}"));
        Assert.Equal("2 of 20 sequences", vm.SequenceSummary);
    }

    [Fact]
    public async Task A_model_that_needs_sequences_without_gaps_says_so_and_closing_them_renumbers()
    {
        Write("S02 Dusk.seq", "V 10\r\nS 1\r\nR\r\n");
        var vm = await Open("FUR");
        // FUR needs sequences without gaps, and S02 with S01 empty breaks that.
        Assert.Contains("S01 is missing", vm.SequenceGapMessage);

        // Closing the gap renumbers Dusk from S02 to S01.
        await Run(vm.CloseSequenceGapsCommand);

        Assert.Equal("Dusk", vm.Sequences[1].Name);
        Assert.False(vm.HasSequenceGap);
    }

    [Fact]
    public async Task New_sequence_fills_the_selected_empty_slot()
    {
        var vm = await Open();
        vm.SelectedSequence = vm.Sequences[3];
        // The name the new-sequence prompt returns.
        _dialogs.Text = "Evening";

        await Run(vm.NewSequenceCommand);

        Assert.Equal("S03 Evening.seq", vm.SelectedTitle);
        // Still 2 of 20, because Morning and Evening are the only sequences.
        Assert.Equal("2 of 20 sequences", vm.SequenceSummary);
    }

    [Fact]
    public async Task Rename_refuses_a_bad_name_and_takes_a_good_one()
    {
        var vm = await Open();
        // The leading space is refused with a message and the name stays Morning; the second try
        // with Dawn goes through.
        _dialogs.Text = " Dawn";
        await Run(vm.RenameSequenceCommand);
        Assert.Equal("Name can't start or end with a space.", Assert.Single(_dialogs.Messages));
        Assert.Equal("Morning", vm.Sequences[0].Name);

        _dialogs.Text = "Dawn";
        await Run(vm.RenameSequenceCommand);

        Assert.Equal("S00 Dawn.seq", vm.SelectedTitle);
    }

    [Fact]
    public async Task Remove_empties_the_slot()
    {
        var vm = await Open();

        await Run(vm.RemoveSequenceCommand);

        Assert.True(vm.Sequences[0].IsEmpty);
        Assert.Equal("0 of 20 sequences", vm.SequenceSummary);
        // The removal is an unsaved change, so the page stays dirty until a save or discard.
        Assert.True(vm.IsDirty);
    }

    [Fact]
    public async Task A_sequence_moves_down_and_up_with_its_selection()
    {
        var vm = await Open();

        await Run(vm.MoveSequenceDownCommand);
        Assert.Equal(("Morning", 1), (vm.Sequences[1].Name, vm.SelectedSequence!.Slot));
        await Run(vm.MoveSequenceUpCommand);
        Assert.Equal(("Morning", 0), (vm.Sequences[0].Name, vm.SelectedSequence!.Slot));
    }

    [Fact]
    public async Task A_palette_step_goes_after_the_selected_step()
    {
        var vm = await Open();
        vm.SelectedStep = vm.Steps[1];
        (_dialogs.Choice, _dialogs.Text) = (1, "2");

        // Choice 1 with text 2 gives the line S 1 2, sound 001 played twice, as the file checked
        // in the save test shows.
        await Run(vm.AddCommandCommand, Palette(vm.StepPalette, "S"));

        // Steps[1] is S 0, so the new step lands at index 2, before the pause, and becomes the
        // selection.
        Assert.StartsWith("001 Fox Squall  ×2", vm.Steps[2].Detail);
        Assert.Same(vm.Steps[2], vm.SelectedStep);
    }

    [Fact]
    public async Task Editing_a_step_refuses_a_value_out_of_range()
    {
        var vm = await Open();
        vm.SelectedStep = vm.Steps[0];
        // 41 is one past the level's range of 0 to 40, so it is refused and the step keeps level
        // 20 until 30 is entered.
        _dialogs.Text = "41";
        await Run(vm.EditStepCommand);
        Assert.Equal("Enter a number from 0 to 40.", Assert.Single(_dialogs.Messages));

        _dialogs.Text = "30";
        await Run(vm.EditStepCommand);

        Assert.Equal("Level 30", vm.Steps[0].Detail);
    }

    [Fact]
    public async Task Removing_a_step_selects_the_one_that_took_its_place()
    {
        var vm = await Open();
        // Steps[2] is the pause; once it goes, Quit moves up into index 2 and is selected.
        vm.SelectedStep = vm.Steps[2];

        await Run(vm.RemoveStepCommand);

        Assert.Equal(["Volume", "Play sound", "Quit", "Play sound"], vm.Steps.Select(s => s.Keyword));
        Assert.Equal("Quit", vm.SelectedStep!.Keyword);
    }

    [Fact]
    public async Task A_step_moves_down_and_up_with_its_selection()
    {
        var vm = await Open();
        // Steps[1] is Play sound; moving it down swaps it with Pause, and its Index follows it to
        // 2.
        vm.SelectedStep = vm.Steps[1];

        await Run(vm.MoveStepDownCommand);
        Assert.Equal(["Volume", "Pause", "Play sound"], vm.Steps.Take(3).Select(s => s.Keyword));
        Assert.Equal(2, vm.SelectedStep!.Index);
        await Run(vm.MoveStepUpCommand);
        Assert.Equal(1, vm.SelectedStep!.Index);
    }

    [Fact]
    public async Task An_ending_from_the_palette_replaces_the_ending()
    {
        var vm = await Open();

        // R takes the place of Q, so there are still five steps and sound 1 stays after the
        // ending.
        await Run(vm.AddCommandCommand, Palette(vm.EndingPalette, "R"));

        Assert.Equal(["Volume", "Play sound", "Pause", "Repeat", "Play sound"], vm.Steps.Select(s => s.Keyword));
        // The same 7.0 s as before, now counted per pass because the ending repeats.
        Assert.Equal("About 7.0 s per pass, then it repeats", vm.RunTimeText);
    }

    [Fact]
    public async Task The_run_time_counts_sounds_and_pauses_up_to_the_ending()
    {
        var vm = await Open();

        // Sound 0 lasts 2 s and P 5 adds 5 s, giving 7.0; sound 1's 3 s comes after Q and is left
        // out.
        Assert.Equal("About 7.0 s in all", vm.RunTimeText);
    }

    [Fact]
    public async Task A_line_after_the_ending_is_found_and_trimmed()
    {
        var vm = await Open();
        // Steps[4] is the S 1 after Q; findings count steps from 1, so it is Step 5.
        Assert.True(vm.Steps[4].IsIgnored);
        Assert.Contains(vm.Findings, f => f.Message == "Step 5: 1 command after the ending is ignored by the device.");
        Assert.True(vm.HasIgnoredLines);

        await Run(vm.TrimIgnoredLinesCommand);

        // Trimming drops that one line, leaving V, S, P and Q.
        Assert.Equal(4, vm.Steps.Count);
        Assert.False(vm.HasIgnoredLines);
    }

    [Fact]
    public async Task Save_writes_the_sequence_file_and_rescans()
    {
        var vm = await Open();
        // The trim and insert leave the lines V 20, S 0, the new S 1 2, P 5 and Q, each ending in
        // CRLF, as the file check below expects.
        await Run(vm.TrimIgnoredLinesCommand);
        vm.SelectedStep = vm.Steps[1];
        (_dialogs.Choice, _dialogs.Text) = (1, "2");
        await Run(vm.AddCommandCommand, Palette(vm.StepPalette, "S"));

        await Run(vm.SaveCommand);

        Assert.Equal("V 20\r\nS 0\r\nS 1 2\r\nP 5\r\nQ\r\n", File.ReadAllText(Path.Combine(_device, "S00 Morning.seq")));
        Assert.False(vm.IsDirty);
        Assert.StartsWith("Saved to the X24", vm.LastSaveMessage);
        // After the save and rescan, S00 carries no badge.
        Assert.Null(vm.Sequences[0].BadgeText);
    }

    [Fact]
    public async Task A_new_sequence_is_saved_on_a_model_that_needs_sequences_without_gaps_with_a_warning_of_the_gap()
    {
        var vm = await Open("FUR");
        vm.SelectedSequence = vm.Sequences[2];
        _dialogs.Text = "Dawn";
        await Run(vm.NewSequenceCommand);

        await Run(vm.SaveCommand);

        Assert.True(File.Exists(Path.Combine(_device, "S02 Dawn.seq")));
        // The save still writes S02 on FUR; the gap at S01 is only raised in the question put
        // through the dialogs.
        Assert.Contains("S01 is missing", _dialogs.Question);
    }

    [Fact]
    public async Task Discard_brings_back_what_the_device_holds()
    {
        var vm = await Open();
        await Run(vm.TrimIgnoredLinesCommand);

        await Run(vm.DiscardChangesCommand);

        Assert.False(vm.IsDirty);
        vm.SelectedSequence = vm.Sequences[0];
        // Discard restores the five lines the file holds, ignored one included; S00 is selected
        // again before Steps is read.
        Assert.Equal(5, vm.Steps.Count);
    }

    [Fact]
    public async Task Rescan_reads_what_was_added_on_the_device()
    {
        var vm = await Open();
        // Written to the folder after Open, so only the rescan can show it.
        Write("S01 Noon.seq", "V 10\r\nQ\r\n");

        await Run(vm.RescanCommand);

        Assert.Equal("Noon", vm.Sequences[1].Name);
    }
}
