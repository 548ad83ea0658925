/*
 * Builds the FoxCastView's item templates in code: a row template for slots, two item-panel
 * templates and two palette-button templates. Each data template is typed to object, so its string
 * binding paths are resolved at runtime against whatever item the row or button is showing. Both
 * palette templates wire every button they create to the same PaletteButton_OnClick handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorneRa.App.Controls.Icons;

namespace NorneRa.App.Views;

public partial class FoxCastView : UserControl
{
    /// <summary>Row for one slot: number, name and status badge.</summary>
    private IDataTemplate CreateSlotTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // Column 0 is a fixed 46 px for the number, column 1 takes the remaining width so the
            // name is the part that trims, and column 2 sizes itself to the badge; the fixed 32 px
            // height keeps all rows equal.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("46,*,Auto"),
                Margin = new Thickness(8, 0, 8, 0),
                Height = 32,
            };

            // Because the template is typed to object, a misspelled binding path here is not
            // caught at compile time.
            var number = new TextBlock
            {
                Classes = { "slotNumber" },
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("SlotText"),
            };
            Grid.SetColumn(number, 0);
            // The number and the name both bind the "empty" class to IsEmpty, so one style can
            // mark both parts of an empty slot together.
            number.BindClass("empty", new Binding("IsEmpty"), null!);
            row.Children.Add(number);

            var name = new TextBlock
            {
                Classes = { "slotName" },
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Name"),
            };
            Grid.SetColumn(name, 1);
            name.BindClass("empty", new Binding("IsEmpty"), null!);
            row.Children.Add(name);

            // When HasBadge is false the badge is hidden but its class bindings still update, so
            // it reappears with the current class.
            var badge = new Border
            {
                Classes = { "badge" },
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("HasBadge"),
                Child = new TextBlock
                {
                    FontSize = 9,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.TextProperty] = new Binding("BadgeText"),
                },
            };
            Grid.SetColumn(badge, 2);
            badge.BindClass("error", new Binding("IsBadgeError"), null!);
            // Binds "!IsBadgeError" as the inverse of the "error" class, so a visible badge always
            // carries exactly one of "error" or "new".
            badge.BindClass("new", new Binding("!IsBadgeError"), null!);
            row.Children.Add(badge);

            return row;
        });

    /// <summary>
    /// Each call to the template builds a new WrapPanel, so palette buttons flow onto further lines
    /// when the width runs out.
    /// </summary>
    private static ITemplate<Panel?> CreateStepPalettePanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>Palette button with a plus icon and a label.</summary>
    private IDataTemplate CreateStepPaletteButtonTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // Binding IsEnabled per item lets single palette entries be disabled.
            var b = new Button
            {
                Classes = { "ghost", "palette" },
                Margin = new Thickness(0, 0, 6, 6),
                [!Button.IsEnabledProperty] = new Binding("IsEnabled"),
                [!ToolTip.TipProperty] = new Binding("Tooltip"),
            };
            // Disabled controls do not show tooltips by default, so without this call the tooltip
            // on a disabled entry would not appear.
            ToolTip.SetShowOnDisabled(b, true);
            b.Click += PaletteButton_OnClick;

            var icon = new PlusIcon
            {
                Width = 11,
                Height = 11,
            };
            // FindResource is a one-time lookup from this view when the button is built, so a
            // later change to that resource does not reach icons that already exist.
            icon.SetValue(IconBase.BrushProperty, this.FindResource("TextSecondaryBrush"));

            b.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    icon,
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Name"),
                    },
                },
            };
            return b;
        });

    private static ITemplate<Panel?> CreateEndingPalettePanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>Palette button with a label only.</summary>
    private IDataTemplate CreateEndingPaletteButtonTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // Unlike the step buttons, these have no bottom margin, only the 6 px gap to their
            // right neighbour.
            var b = new Button
            {
                Classes = { "ghost", "palette" },
                Margin = new Thickness(0, 0, 6, 0),
                [!Button.IsEnabledProperty] = new Binding("IsEnabled"),
                [!ToolTip.TipProperty] = new Binding("Tooltip"),
            };
            ToolTip.SetShowOnDisabled(b, true);
            b.Click += PaletteButton_OnClick;
            b.Content = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
            };
            return b;
        });
}
