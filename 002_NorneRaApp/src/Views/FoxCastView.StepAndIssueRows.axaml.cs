/*
 * Builds, in code rather than markup, the row controls for two item lists: issues and steps. Each
 * template ignores its arguments and builds a fresh control tree. All data reaches the tree
 * through string-path bindings against the row's DataContext, so renaming a bound view-model
 * property breaks the row silently instead of failing to compile. Theme colours come from resource
 * observables, and two brushes come from converters.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NorneRa.App.Converters;
using NorneRa.App.ViewModels;

namespace NorneRa.App.Views;

public partial class FoxCastView : UserControl
{
    /// <summary>
    /// Both lambda arguments are discarded, so every row is built the same way and differs only by
    /// what its bindings read.
    /// </summary>
    public static IDataTemplate IssueRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildIssueRow());

    public static IDataTemplate StepRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildStepRow());

    private static Control BuildIssueRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var severity = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(severity, 0);
        severity.Bind(TextBlock.TextProperty, new Binding("SeverityLabel"));
        // The severity value itself is not shown here; IssueSeverityBrushConverter turns it into
        // the label's colour.
        severity.Bind(TextBlock.ForegroundProperty, new Binding("Severity")
        {
            Converter = IssueSeverityBrushConverter.Instance
        });
        grid.Children.Add(severity);

        var message = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        // The resource is looked up from the control's place in the tree, so the brush arrives
        // once the row is attached and follows resource changes.
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextPrimaryBrush"));
        grid.Children.Add(message);

        return grid;
    }

    private static Control BuildStepRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 8, 10, 8)
        };
        row.Classes.Add("stepRow");
        // Toggles the style class while IsIgnored is true; the third argument is the binding
        // anchor, left null.
        row.BindClass("ignored", new Binding("IsIgnored"), null);
        row.BindClass("problem", new Binding("HasProblem"), null);
        row.Bind(ToolTip.TipProperty, new Binding("Problem"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,150,*,Auto")
        };
        row.Child = grid;

        var index = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(index, 0);
        index.Bind(TextBlock.TextProperty, new Binding("NumberText"));
        index.Bind(TextBlock.ForegroundProperty, index.GetResourceObservable("TextMutedBrush"));
        grid.Children.Add(index);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Keyword"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("AccentOrangeBrush"));
        grid.Children.Add(title);

        var sound = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(sound, 2);
        sound.Bind(TextBlock.TextProperty, new Binding("Detail"));
        sound.Bind(TextBlock.ForegroundProperty, new Binding("IsMissingSound")
        {
            Converter = SoundMissingBrushConverter.Instance
        });
        grid.Children.Add(sound);

        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "IGNORED",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold
            }
        };
        badge.Classes.Add("badge");
        Grid.SetColumn(badge, 3);
        // The badge is shown from the same IsIgnored flag that sets the "ignored" class.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsIgnored"));
        grid.Children.Add(badge);

        return row;
    }
}
