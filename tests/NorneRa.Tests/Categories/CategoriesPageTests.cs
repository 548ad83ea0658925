using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Services;
using NorneRa.App.ViewModels;
using NorneRa.Core.Categories;
using NorneRa.Core.Printing;
using NorneRa.Stubs;
using NorneRa.Tests.Sounds;

namespace NorneRa.Tests.Categories;

/// <summary>The Sounds page's categories, auto-sort and labels through <see cref="SoundsViewModel"/>, the real detection,
/// session and core, on a stand-in FUR of six sounds for two animals whose categories file files three of them.</summary>
[Collection(nameof(PathChanges))]
public sealed class CategoriesPageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("nornera-categories-").FullName;
    private readonly string _device;
    private readonly string _source;
    private readonly TestDialogs _dialogs = new();
    private readonly DeviceDetectionService _detection;
    private readonly DeviceSession _session;

    public CategoriesPageTests()
    {
        _device = Directory.CreateDirectory(Path.Combine(_root, "FUR")).FullName;
        // Takes the parent of calls/Crows, so the source folder already holds a Crows subfolder
        // for the folder-drop test.
        _source = Directory.CreateDirectory(Path.Combine(_root, "calls", "Crows")).Parent!.FullName;
        string[] sounds = ["Coyote Lone Howl", "Coyote Challenge Howl", "Coyote Group Howl", "Gray Fox Bark", "Red Fox Scream", "Fox Pup Distress"];
        // The index is the sound number in three digits, so i = 3 writes "003 Gray Fox Bark.wav".
        for (var i = 0; i < sounds.Length; i++)
            File.WriteAllText(Path.Combine(_device, $"{i:D3} {sounds[i]}.wav"), "RIFF");
        // This files three of the six sounds: 000 and 001 under Coyote, 003 under Fox. 002, 004
        // and 005 are in no category.
        File.WriteAllText(CategoriesPath, "Coyote\r\n000\r\n001\r\nFox\r\n003\r\n");
        // Two of the files sit in the Crows subfolder and one at the top of the source folder.
        foreach (var name in new[] { "Turkey Gobble.wav", "Crows/Crow Fight.wav", "Crows/Crow Distress.wav" })
            File.WriteAllText(Path.Combine(_source, name), "RIFF");

        _detection = new DeviceDetectionService(_device);
        _session = new DeviceSession(_detection, _dialogs);
    }

    public void Dispose()
    {
        _detection.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private string CategoriesPath => Path.Combine(_device, "categories.txt");

    private async Task<SoundsViewModel> LoadAsync(ILabelPrintService? printer = null, ISoundLibraryService? library = null)
    {
        var vm = new SoundsViewModel(_session, _detection, _dialogs, _source, printer, library);
        await StandInDrive.ConnectAsync(_detection, _session);
        vm.ShowCategoriesCommand.Execute(null);
        return vm;
    }

    private static async Task Run(IAsyncRelayCommand command)
    {
        // ExecuteAsync does not check CanExecute itself, so this makes a disabled command fail the
        // test instead of running anyway.
        Assert.True(command.CanExecute(null));
        await command.ExecuteAsync(null);
    }

    /// <summary>
    /// Single throws when no category or more than one category has the name.
    /// </summary>
    private static CategoryNodeViewModel Node(SoundsViewModel vm, string name) => vm.CategoryNodes.Single(n => n.Name == name);

    private static string[] Names(SoundsViewModel vm) => vm.CategoryNodes.Select(n => n.Name).ToArray();

    private static string[] Entries(SoundsViewModel vm, string name) => Node(vm, name).Entries.Select(e => e.Name).ToArray();

    [Fact]
    public async Task Categories_show_from_the_file_and_expand_and_collapse_one_and_all()
    {
        var vm = await LoadAsync();

        // Six .wav files and two category headers in categories.txt.
        Assert.Equal("6 sounds · 2 categories", vm.DeviceSummary);
        Assert.Equal(["Coyote", "Fox"], Names(vm));
        Assert.Equal(["000", "001"], Node(vm, "Coyote").Entries.Select(e => e.NumberText));
        Assert.Equal(["Gray Fox Bark"], Entries(vm, "Fox"));
        // Both nodes start collapsed, so toggling Fox leaves only Fox expanded.
        Node(vm, "Fox").ToggleExpandedCommand.Execute(null);
        Assert.Equal([false, true], vm.CategoryNodes.Select(n => n.IsExpanded));
        vm.ExpandAllCategoriesCommand.Execute(null);
        Assert.All(vm.CategoryNodes, n => Assert.True(n.IsExpanded));
        vm.CollapseAllCategoriesCommand.Execute(null);
        Assert.All(vm.CategoryNodes, n => Assert.False(n.IsExpanded));
    }

    [Fact]
    public async Task A_category_is_made_renamed_moved_by_dragging_and_removed_and_bad_names_are_refused()
    {
        var vm = await LoadAsync();

        // Refused because the name starts with a digit. The second, valid name is the one added.
        _dialogs.Text = "9 Crows";
        await Run(vm.NewCategoryCommand);
        _dialogs.Text = "Crow";
        await Run(vm.NewCategoryCommand);
        // A new category goes after the existing ones.
        Assert.Equal(["Coyote", "Fox", "Crow"], Names(vm));
        // Rename acts on the category just made. "7 Ravens" is refused the same way as "9 Crows".
        _dialogs.Text = "7 Ravens";
        await Run(vm.RenameCommand);
        _dialogs.Text = "Crows";
        await Run(vm.RenameCommand);
        // Exactly the two digit-led names were refused, each with the same message.
        Assert.All(_dialogs.Messages, m => Assert.Contains("has to start with a letter", m));
        Assert.Equal(2, _dialogs.Messages.Count);

        // Dropping a category on another puts it in front of the target.
        await vm.MoveCategoryAsync(Node(vm, "Crows"), Node(vm, "Coyote"));
        Assert.Equal(["Crows", "Coyote", "Fox"], Names(vm));
        // Remove acts on the selected category, so Coyote is selected first.
        vm.SelectCategory(Node(vm, "Coyote"));
        await Run(vm.RemoveCommand);
        Assert.Equal(["Crows", "Fox"], Names(vm));
    }

    [Fact]
    public async Task Sounds_are_added_by_dragging_source_files_device_sounds_and_a_folder_that_becomes_a_category()
    {
        var vm = await LoadAsync();

        // A null target entry appends the dropped sound to the end of the category.
        await vm.DropPathsOnCategoryAsync([Path.Combine(_source, "Turkey Gobble.wav")], Node(vm, "Fox"), null);
        // Sound 004 is dropped on Gray Fox Bark and lands after it, ahead of the earlier-appended
        // Turkey Gobble.
        await vm.DropDeviceSoundsOnCategoryAsync([4], Node(vm, "Fox"), Node(vm, "Fox").Entries[0]);
        // A folder dropped with no category becomes a new category named after the folder, added
        // last.
        await vm.DropPathsOnCategoryAsync([Path.Combine(_source, "Crows")], null, null);

        Assert.Empty(_dialogs.Messages);
        Assert.Equal(["Gray Fox Bark", "Red Fox Scream", "Turkey Gobble"], Entries(vm, "Fox"));
        // Turkey Gobble came from the source folder, so it is marked new. Red Fox Scream was
        // already on the device.
        Assert.True(Node(vm, "Fox").Entries[2].IsNew);
        Assert.Equal(["Coyote", "Fox", "Crows"], Names(vm));
        // Sorted because the order the folder's files are listed in is not fixed.
        Assert.Equal(["Crow Distress", "Crow Fight"], Entries(vm, "Crows").Order());
    }

    [Fact]
    public async Task An_entry_moves_by_dragging_Ctrl_copies_and_save_writes_the_categories_file()
    {
        var vm = await LoadAsync();

        // This moves 001 out of Coyote into Fox, appended at the end.
        await vm.MoveEntryAsync(Node(vm, "Coyote").Entries[1], Node(vm, "Fox"), null, copy: false);
        // With copy: true, 003 is added to Coyote and also stays in Fox.
        await vm.MoveEntryAsync(Node(vm, "Fox").Entries[0], Node(vm, "Coyote"), null, copy: true);
        Assert.Equal(["Coyote Lone Howl", "Gray Fox Bark"], Entries(vm, "Coyote"));
        Assert.Equal(["Gray Fox Bark", "Coyote Challenge Howl"], Entries(vm, "Fox"));

        await Run(vm.SaveCommand);
        // Numbers are written in tree order, not sorted, and 003 appears under both categories.
        Assert.Equal("Coyote\r\n000\r\n003\r\nFox\r\n003\r\n001\r\n", File.ReadAllText(CategoriesPath));
        Assert.False(vm.IsDirty);
    }

    [Fact]
    public async Task Clear_categories_empties_the_tree_and_the_saved_file()
    {
        var vm = await LoadAsync();

        await Run(vm.ClearCategoriesCommand);
        Assert.Empty(vm.CategoryNodes);
        await Run(vm.SaveCommand);
        // A cleared tree still writes a file, and it parses to zero categories.
        Assert.Empty(CategoriesFile.Parse(File.ReadAllText(CategoriesPath)).Categories);
    }

    [Fact]
    public async Task Auto_sort_plans_from_the_stand_in_catalogue_then_from_its_saved_copy_and_says_when_there_is_neither()
    {
        // Without a categories file, auto-sort has only the library to plan from.
        File.Delete(CategoriesPath);
        var cache = Path.Combine(_root, "library.json");
        // Port 0 lets the OS choose a free port. server.Url carries the port actually used.
        var server = await VendorServer.StartAsync("http://127.0.0.1:0", VendorServer.DefaultDataFolder);
        // Keeps the real endpoint's path and query but points it at the local server.
        var endpoint = server.Url + new Uri(SoundLibraryService.EndpointUrl).PathAndQuery;
        using var library = new SoundLibraryService(endpoint, cache, new HttpClient());
        var vm = await LoadAsync(library: library);

        await Run(vm.AutoSortCommand);
        Assert.Contains("using the online sound library", _dialogs.Question);
        await Run(vm.SaveCommand);
        var saved = CategoriesFile.Parse(File.ReadAllText(CategoriesPath)).Categories;
        // Sorted within each category, since only membership is checked: Coyote sounds 0–2, Fox
        // sounds 3–5.
        Assert.Equal([[0, 1, 2], [3, 4, 5]], saved.Select(c => c.SoundNumbers.Order().ToArray()));
        Assert.Equal(Names(vm), saved.Select(c => c.Name));

        // With the server gone, the next run must fall back to the cache file written by the first
        // run.
        await server.DisposeAsync();
        await Run(vm.AutoSortCommand);
        Assert.Contains("using the saved copy of the sound library", _dialogs.Question);
        // With neither the server nor the cache, auto-sort reports a message instead of asking a
        // question.
        File.Delete(cache);
        await Run(vm.AutoSortCommand);
        Assert.StartsWith("The sound library couldn't be downloaded", Assert.Single(_dialogs.Messages));
    }

    [Fact]
    public async Task Auto_sort_names_the_pool_a_similar_match_lands_in_and_applies_the_library_subcategory_renames()
    {
        // "Distres" matches the library's "Distress" only as a similar name, not an exact one.
        foreach (var name in new[] { "006 Bobcat Growl", "007 Bobcat Kitten Distres", "008 Chicken Cluck" })
            File.WriteAllText(Path.Combine(_device, $"{name}.wav"), "RIFF");
        var cache = Path.Combine(_root, "library.json");
        File.WriteAllText(cache, """
            [{"fileName": "Bobcat Growl", "category": "Bobcat", "subCategory": "Adult"},
             {"fileName": "Bobcat Kitten Distress", "category": "Bobcat", "subCategory": "Kitten"},
             {"fileName": "Chicken Cluck", "category": "Domestic", "subCategory": "Common Birds"},
             {"fileName": "Cow Moo", "category": "Farm Animals", "subCategory": ""}]
            """);
        using var library = new SoundLibraryService("", cache, new HttpClient());
        var vm = await LoadAsync(library: library);

        await Run(vm.AutoSortCommand);

        Assert.Contains("\"Bobcat Kitten Distres\" as \"Bobcat Kitten Distress\" (in Bobcat)", _dialogs.Question);
        // Chicken Cluck is listed under Domestic / Common Birds yet lands in Farm Animals, so the
        // subcategory rename decides the category.
        Assert.Equal(["Chicken Cluck"], Entries(vm, "Farm Animals"));
    }

    [Fact]
    public async Task Print_labels_previews_the_sheet_writes_a_pdf_of_a_page_for_every_six_labels_and_opens_it()
    {
        // Sounds 006–199 bring the device to 200 files, enough for labels to run onto a second
        // page.
        for (var i = 6; i < 200; i++)
            File.WriteAllText(Path.Combine(_device, $"{i:D3} Call.wav"), "RIFF");
        var opened = Path.Combine(_root, "opened.txt");
        var vm = await LoadAsync(new LabelPrintService());

        // The script writes its first argument, the PDF path, to opened.txt.
        await WithViewerAsync($"#!/bin/sh\necho \"$1\" > '{opened}'\n", () => Run(vm.PrintLabelsCommand));

        var sheet = _dialogs.Sheet!;
        Assert.Contains(sheet.Texts, t => t.Text == "005 Fox Pup Distress");
        // Eight labels fill two pages: six on the first and two on the second.
        Assert.Equal(8, sheet.Rects.Count);
        // The top of each label and its bottom plus 36 fall on the same page, so no label crosses
        // a page break.
        Assert.All(sheet.Rects, r => Assert.Equal(Math.Floor(r.Y / Tx5lrLabels.PageHeight),
            Math.Floor((r.Y + r.Height + 36) / Tx5lrLabels.PageHeight)));
        // The viewer is launched without being awaited. This polls for up to 50 × 100 ms = 5 s.
        for (var i = 0; i < 50 && !File.Exists(opened); i++)
            await Task.Delay(100);
        // echo appends a newline after the path, hence Trim.
        var pdf = File.ReadAllText(File.ReadAllText(opened).Trim());
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("(005 Fox Pup Distress) Tj", pdf);
        // The trailing space keeps "/Type /Pages" out of the count.
        Assert.Equal(2, Regex.Count(pdf, "/Type /Page "));
        Assert.Empty(_dialogs.Messages);
    }

    [Fact]
    public async Task Print_labels_without_a_pdf_viewer_says_so()
    {
        var vm = await LoadAsync(new LabelPrintService());

        // A null script leaves the bin folder empty, so no xdg-open is on PATH.
        await WithViewerAsync(null, () => Run(vm.PrintLabelsCommand));

        Assert.StartsWith("No PDF viewer was found", Assert.Single(_dialogs.Messages));
    }

    /// <summary>Runs <paramref name="action"/> with PATH holding only an <c>xdg-open</c> of the given script, or none.</summary>
    private async Task WithViewerAsync(string? script, Func<Task> action)
    {
        var bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        if (script is not null)
        {
            File.WriteAllText(Path.Combine(bin, "xdg-open"), script);
            // The execute bit is needed for the file to be run from PATH, and read permission is
            // needed for the shell to read the script.
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so it is restored in finally even when the action throws.
        Environment.SetEnvironmentVariable("PATH", bin);
        try
        {
            await action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
