/*
 * Builds in code, not XAML, the visual row for one category entry of the sounds workspace: a
 * bordered grid holding the slot number, the name, a strip of badges and a trailing format text.
 * Every changing value comes from a binding, so one row instance follows its entry's properties as
 * they change. Pointer and drag-and-drop handlers from the rest of the class are attached to the
 * outer border, so selection and drops act on the whole row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorneRa.App.Services;
using NorneRa.Core.Audio;

namespace NorneRa.App.Views;

/// <summary>
/// The "Sounds" workspace. Behaviour lives in <c>SoundsView.axaml.cs</c>; this
/// partial builds the category entry row: slot number, name, badges and the
/// trailing detail text, wired for selection and drag-and-drop.
/// </summary>
public partial class SoundsView : UserControl
{
    /// <summary>
    /// Builds one category entry row; every binding is by property name against the row's
    /// DataContext, a <see cref="ViewModels.CategoryEntryViewModel"/>.
    /// </summary>
    private Control BuildCategoryEntryRow()
    {
        var row = new Border();
        row.Classes.Add("treeRow");
        // The "selected" style class is added and removed as IsSelected changes, so the row's look
        // follows selection without any code here.
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.CornerRadius = new CornerRadius(6);
        row.Padding = new Thickness(8, 5, 8, 5);
        row.Margin = new Thickness(0, 1, 0, 1);
        row.Cursor = new Cursor(StandardCursorType.Hand);
        // The handlers sit on the border, so presses and moves raised on the child text blocks
        // bubble up to it and still reach them.
        row.AddHandler(PointerPressedEvent, CategoryEntry_OnPointerPressed);
        row.AddHandler(PointerMovedEvent, CategoryEntry_OnPointerMoved);
        // Without AllowDrop the row would not receive the DragOver, DragLeave and Drop events
        // registered below.
        DragDrop.SetAllowDrop(row, true);
        row.AddHandler(DragDrop.DragOverEvent, CategoryEntry_OnDragOver);
        row.AddHandler(DragDrop.DragLeaveEvent, DropTarget_OnDragLeave);
        row.AddHandler(DragDrop.DropEvent, CategoryEntry_OnDrop);

        // Column widths: 44 px for the number, star for the name, Auto for the badges and 70 px
        // for the format. For example, a 400 px row minus 16 px of padding leaves 384; take away
        // 44 and 70 to get 270, and badges 60 px wide leave the name 210.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("44,*,Auto,70")
        };
        row.Child = grid;

        var number = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(number, 0);
        number.Bind(TextBlock.TextProperty, new Binding("NumberText"));
        number.Classes.Add("slotNumber");
        grid.Children.Add(number);

        // Trimming matters because the star column caps the name's width, so long names end in an
        // ellipsis rather than pushing the badges aside.
        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("slotName");
        name.BindClass("missing", new Binding("IsMissing"), null);
        grid.Children.Add(name);

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badges, 2);
        // The tooltip is set on the whole badge panel, so hovering any of the three badges shows
        // the same ProblemTooltip text.
        badges.Bind(ToolTip.TipProperty, new Binding("ProblemTooltip"));
        grid.Children.Add(badges);

        // Each badge is hidden by its own flag. When all three are hidden, the Auto column still
        // keeps the panel's 16 px of side margin.
        var newBadge = new Border();
        newBadge.Classes.Add("badge");
        newBadge.Classes.Add("new");
        newBadge.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
        newBadge.Child = new TextBlock
        {
            Text = "NEW",
            FontSize = 9,
            FontWeight = FontWeight.SemiBold
        };
        badges.Children.Add(newBadge);

        var statusBadge = new Border();
        statusBadge.Classes.Add("badge");
        // The status badge takes the error style only while IsBadgeError is true, whereas the
        // duplicate badge always carries it.
        statusBadge.BindClass("error", new Binding("IsBadgeError"), null);
        statusBadge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        var statusText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.SemiBold
        };
        // Only this badge takes its text from a binding; the other two show fixed words.
        statusText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        statusBadge.Child = statusText;
        badges.Children.Add(statusBadge);

        var duplicateBadge = new Border();
        duplicateBadge.Classes.Add("badge");
        duplicateBadge.Classes.Add("error");
        duplicateBadge.Bind(Visual.IsVisibleProperty, new Binding("HasDuplicateBadge"));
        duplicateBadge.Child = new TextBlock
        {
            Text = "DUPLICATE #",
            FontSize = 9,
            FontWeight = FontWeight.SemiBold
        };
        badges.Children.Add(duplicateBadge);

        var detail = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 3);
        detail.Bind(TextBlock.TextProperty, new Binding("Format"));
        // When the brush resource is not found, the format keeps the inherited foreground
        // instead of failing.
        if (this.TryFindResource("TextSecondaryBrush", out var brush) && brush is IBrush secondary)
        {
            detail.Foreground = secondary;
        }
        grid.Children.Add(detail);

        // The border is the root of the row, so a DataContext set on it flows down to every bound
        // child above.
        return row;
    }
}
