/*
 * A modal picker window: Configure turns plain strings into indexed list items, an optional search
 * box narrows the list as its text changes, and the window closes with the chosen item's original
 * index, or with null on Cancel or Escape. Enter, double-tap and the confirm button all go through
 * Confirm.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Collections.Generic;
using System.Linq;

namespace NorneRa.App.Views;

public partial class ChoiceDialog : Window
{
    private IReadOnlyList<ChoiceItem> _all = System.Array.Empty<ChoiceItem>();

    public ChoiceDialog()
    {
        InitializeComponent();

        CancelButton.Click += (_, _) => Close(null);
        ConfirmButton.Click += (_, _) => Confirm();
        OptionsListBox.DoubleTapped += (_, _) => Confirm();
        SearchTextBox.TextChanged += (_, _) => ApplyFilter();

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(null); }
            else if (e.Key == Key.Enter) { Confirm(); }
            else if (e.Key == Key.Down && SearchTextBox.IsFocused)
            { OptionsListBox.Focus(); }
        };

        Opened += (_, _) =>
        {
            if (SearchTextBox.IsVisible) SearchTextBox.Focus();
            else OptionsListBox.Focus();
        };
    }

    public void Configure(
        string title,
        string description,
        IReadOnlyList<string> options,
        string confirmButtonText,
        int? selectedIndex,
        bool searchable)
    {
        Title = title;
        DescriptionText.Text = description;
        DescriptionText.IsVisible = !string.IsNullOrEmpty(description);
        ConfirmButton.Content = confirmButtonText;
        SearchTextBox.IsVisible = searchable;

        // Each item keeps its position in the original options, so the returned index survives
        // filtering; with options A, B, C filtered down to C, confirming still returns 2.
        _all = options.Select((text, i) => new ChoiceItem(i, text)).ToList();
        OptionsListBox.ItemsSource = _all;

        // A missing or out-of-range index leaves nothing selected instead of throwing.
        if (selectedIndex.HasValue
            && selectedIndex.Value >= 0
            && selectedIndex.Value < _all.Count)
        {
            OptionsListBox.SelectedItem = _all[selectedIndex.Value];
            OptionsListBox.ScrollIntoView(_all[selectedIndex.Value]);
        }
    }

    private void ApplyFilter()
    {
        var search = SearchTextBox.Text?.Trim() ?? "";
        var filtered = string.IsNullOrEmpty(search)
            ? _all
            : _all.Where(i => i.Text.Contains(search,
                System.StringComparison.OrdinalIgnoreCase)).ToList();

        var current = OptionsListBox.SelectedItem as ChoiceItem;
        OptionsListBox.ItemsSource = filtered;
        // Keep the previous selection if it still matches; otherwise select the first match, or
        // nothing when no item matches.
        OptionsListBox.SelectedItem = current is not null && filtered.Contains(current)
            ? current
            : filtered.FirstOrDefault();
    }

    private void Confirm()
    {
        // With no selection, for example after filtering to an empty list, confirming leaves the
        // dialog open.
        if (OptionsListBox.SelectedItem is ChoiceItem item)
            Close(item.Index);
    }
}
