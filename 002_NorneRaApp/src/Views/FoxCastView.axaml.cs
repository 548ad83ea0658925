/*
 * Sets up an Avalonia user control: the constructor fills its lists and palettes with item
 * templates and panels, and the handlers send palette button clicks and step-row double taps to
 * commands on the view model. Each handler runs a command only after CanExecute returns true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using NorneRa.App.ViewModels;

namespace NorneRa.App.Views;

public partial class FoxCastView : UserControl
{
    public FoxCastView()
    {
        InitializeComponent();
        // The named controls exist only after InitializeComponent runs, so templates must be
        // assigned after that call.
        SequencesListBox.ItemTemplate = CreateSlotTemplate();
        StepsListBox.ItemTemplate = StepRowTemplate;
        FindingsItemsControl.ItemTemplate = IssueRowTemplate;
        StepPaletteItemsControl.ItemsPanel = CreateStepPalettePanelTemplate();
        StepPaletteItemsControl.ItemTemplate = CreateStepPaletteButtonTemplate();
        EndingPaletteItemsControl.ItemsPanel = CreateEndingPalettePanelTemplate();
        EndingPaletteItemsControl.ItemTemplate = CreateEndingPaletteButtonTemplate();
    }

    /// <summary>
    /// This is null when DataContext is missing or of another type, so the handlers below do
    /// nothing.
    /// </summary>
    private FoxCastViewModel? ViewModel => DataContext as FoxCastViewModel;

    private void PaletteButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Each palette button's DataContext is its palette item, which is passed on as the command
        // parameter.
        if (sender is Button button
            && button.DataContext is PaletteItemViewModel item
            && ViewModel?.AddCommandCommand.CanExecute(item) == true)
        {
            ViewModel.AddCommandCommand.Execute(item);
        }
    }

    private void StepsListBox_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A tap on empty list space has no step row as DataContext, so it does not start an edit.
        var isStepRow = (e.Source as Control)?.DataContext is StepRowViewModel;

        if (isStepRow && ViewModel?.EditStepCommand.CanExecute(null) == true)
            ViewModel.EditStepCommand.Execute(null);
    }
}
