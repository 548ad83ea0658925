using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorneRa.App.Views;

public partial class SoundsView : UserControl
{
    // Horizontal strip that lays out the format-token chips.
    private static readonly FuncTemplate<Panel?> TokenChipsPanelTemplate = new(() =>
    {
        var panel = new StackPanel();
        // Template priority lets a style or local value still override orientation and spacing,
        // since template-priority values rank below both.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 7d, BindingPriority.Template);
        return panel;
    });

    // A single format-token chip; separators get the "sep" class.
    private static readonly FuncDataTemplate<object> TokenChipTemplate = new((_, _) =>
    {
        // The template ignores its item and relies on bindings resolving against DataContext.
        var chip = new TextBlock();
        chip.Classes.Add("fmtToken");
        // The binding toggles "sep" on each change of IsSeparator, so a chip switches between
        // plain and separator styling without being rebuilt.
        chip.BindClass("sep", new Binding("IsSeparator"), null!);
        chip.Bind(TextBlock.TextProperty, new Binding("Text"));
        chip.FontSize = 12;
        chip.FontWeight = FontWeight.SemiBold;
        return chip;
    });
}
