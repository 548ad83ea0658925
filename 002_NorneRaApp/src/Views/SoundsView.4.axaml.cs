using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using NorneRa.App.ViewModels;

namespace NorneRa.App.Views;

public partial class SoundsView : UserControl
{
    /// <summary>
    /// Hooks drop and drag-over on the tree itself so files dragged in from outside land on the
    /// explorer; double-tap is wired here rather than in the markup.
    /// </summary>
    private void ConfigureWindowsDrag(Avalonia.Controls.TreeView treeView)
    {
        treeView.AddHandler(DragDrop.DropEvent, OnTreeDrop);
        treeView.AddHandler(DragDrop.DragOverEvent, OnTreeDragOver);
        treeView.DoubleTapped += OnTreeDoubleTapped;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Without the sounds view model no shortcut applies, so the key goes to the base handler
        // unchanged.
        if (DataContext is not EasyLoopSoundsEffectViewModel viewModel)
        {
            base.OnKeyDown(e);
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                // A shortcut is consumed only when its command can run; otherwise the key falls
                // through to base handling below.
                if (viewModel.PlaySoundCommand.CanExecute(null))
                {
                    viewModel.PlaySoundCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
                break;

            case Key.Delete:
                if (viewModel.RemoveSoundFromExplorerCommand.CanExecute(null))
                {
                    viewModel.RemoveSoundFromExplorerCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
                break;

            // F2 renames an explorer directory, not a sound file.
            case Key.F2:
                if (viewModel.RenameExplorerDirectoryCommand.CanExecute(null))
                {
                    viewModel.RenameExplorerDirectoryCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
                break;
        }

        base.OnKeyDown(e);
    }
}
