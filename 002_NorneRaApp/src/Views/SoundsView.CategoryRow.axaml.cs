/*
 * Builds the visual tree for one category row of the sounds view in code: a clickable header above
 * a collapsible body. Each changing value comes from a binding to the row's data context, such as
 * IsExpanded, Name, counts and Entries, so the same construction serves every category item. The
 * header connects this view's pointer, double-tap and drag-and-drop handlers. The body holds an
 * ItemsControl whose item rows come from BuildCategoryEntryRow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneRa.App.Controls.Icons;
using NorneRa.App.ViewModels;

namespace NorneRa.App.Views
{
    public partial class SoundsView : UserControl
    {
        // ----- Category row template -----

        /// <summary>
        /// Builds one category row: a header with chevron, folder icon, name, badges and count,
        /// followed by the entry list that is shown while the category is open.
        /// </summary>
        private Control BuildCategoryRow()
        {
            // The vertical stack puts the body under the header, so opening a category pushes the
            // following rows down instead of overlaying them.
            var root = new StackPanel();

            var header = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            header.Classes.Add("treeRow");
            // The "selected" style class is toggled by IsSelected, so styles written for a
            // selected treeRow follow the data without code changes.
            header.BindClass("selected", new Binding("IsSelected"), null!);
            header.PointerPressed += CategoryRow_OnPointerPressed;
            header.PointerMoved += CategoryRow_OnPointerMoved;
            header.DoubleTapped += CategoryRow_OnDoubleTapped;
            // Drag events reach the header only while AllowDrop is true. The routed drag events
            // are attached through AddHandler.
            DragDrop.SetAllowDrop(header, true);
            header.AddHandler(DragDrop.DragOverEvent, CategoryRow_OnDragOver);
            header.AddHandler(DragDrop.DragLeaveEvent, DropTarget_OnDragLeave);
            header.AddHandler(DragDrop.DropEvent, CategoryRow_OnDrop);
            root.Children.Add(header);

            // The columns are chevron, folder icon, name, badges and count. Only the name column
            // is star-sized, so a long name takes the spare width and the badges and count stay at
            // the right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto") };
            header.Child = grid;

            // Chevron: right while closed, down while open.
            var chevron = new Border
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 2, 0),
                Background = Brushes.Transparent
            };
            Grid.SetColumn(chevron, 0);
            // The transparent background makes the whole 22 by 22 area hit-testable rather than
            // only the icon strokes. A press here bubbles on to the header's handler unless it is
            // marked handled.
            chevron.PointerPressed += CategoryChevron_OnPointerPressed;
            ToolTip.SetTip(chevron, "Open / close");
            grid.Children.Add(chevron);

            // Both chevrons share one cell of this panel. Exactly one is visible at a time through
            // IsExpanded and its negation, so the column width does not jump when toggling.
            var chevronIcons = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            chevron.Child = chevronIcons;

            var closedIcon = new ChevronRightIcon { Width = 14, Height = 14 };
            // The brush is set once from the resource found when the row is built. It is not a
            // dynamic resource binding.
            closedIcon.SetValue(IconBase.BrushProperty, this.FindResource("TextSecondaryBrush"));
            // The leading "!" in the binding path negates the boolean, so this icon shows while
            // the category is closed.
            closedIcon.Bind(IsVisibleProperty, new Binding("!IsExpanded"));
            chevronIcons.Children.Add(closedIcon);

            var openIcon = new ChevronDownIcon { Width = 14, Height = 14 };
            openIcon.SetValue(IconBase.BrushProperty, this.FindResource("TextSecondaryBrush"));
            openIcon.Bind(IsVisibleProperty, new Binding("IsExpanded"));
            chevronIcons.Children.Add(openIcon);

            var folderIcon = new FolderIcon
            {
                Width = 15,
                Height = 15,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(folderIcon, 1);
            folderIcon.SetValue(IconBase.BrushProperty, this.FindResource("AccentOrangeBrush"));
            grid.Children.Add(folderIcon);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 2);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The "leading" class is toggled by IsLeadingGroup, for styles that mark that group's
            // name.
            nameText.BindClass("leading", new Binding("IsLeadingGroup"), null!);
            nameText.SetValue(TextBlock.ForegroundProperty, this.FindResource("TextPrimaryBrush"));
            grid.Children.Add(nameText);

            // Badges for missing and faulty sounds.
            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badges, 3);
            grid.Children.Add(badges);

            var missingBadge = new Border();
            missingBadge.Classes.Add("badge");
            missingBadge.Classes.Add("error");
            missingBadge.Bind(IsVisibleProperty, new Binding("HasMissing"));
            var missingCount = new Run();
            // The bound count run and the fixed run render as one string. For example, a
            // MissingCount of 3 shows "3 MISSING".
            missingCount.Bind(Run.TextProperty, new Binding("MissingCount"));
            missingBadge.Child = new TextBlock
            {
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                Inlines = new InlineCollection { missingCount, new Run(" MISSING") }
            };
            badges.Children.Add(missingBadge);

            var problemBadge = new Border();
            problemBadge.Classes.Add("badge");
            problemBadge.Classes.Add("error");
            problemBadge.Bind(IsVisibleProperty, new Binding("HasProblems"));
            // The problem badge shows only a summary from ProblemText, so the tooltip points
            // to the opened category for the individual sounds.
            ToolTip.SetTip(problemBadge, "Open the category to see which sounds have a problem");
            var problemText = new TextBlock
            {
                FontSize = 9,
                FontWeight = FontWeight.SemiBold
            };
            problemText.Bind(TextBlock.TextProperty, new Binding("ProblemText"));
            problemBadge.Child = problemText;
            badges.Children.Add(problemBadge);

            var countText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(countText, 4);
            countText.Bind(TextBlock.TextProperty, new Binding("CountText"));
            countText.SetValue(TextBlock.ForegroundProperty, this.FindResource("TextSecondaryBrush"));
            grid.Children.Add(countText);

            // Entries of the category, shown while it is open.
            var body = new StackPanel { Margin = new Thickness(30, 0, 0, 6) };
            // The body binds to the same IsExpanded as the down chevron, so the open icon and the
            // visible entry list always agree.
            body.Bind(IsVisibleProperty, new Binding("IsExpanded"));
            root.Children.Add(body);

            var emptyText = new TextBlock
            {
                Text = "No sounds in this category.",
                FontSize = 12,
                Margin = new Thickness(8, 4, 8, 4)
            };
            emptyText.SetValue(TextBlock.ForegroundProperty, this.FindResource("TextMutedBrush"));
            // The empty message and the entry list are both always present. Only IsEmpty decides
            // whether the message shows above an empty list.
            emptyText.Bind(IsVisibleProperty, new Binding("IsEmpty"));
            body.Children.Add(emptyText);

            // The template is typed to CategoryEntryViewModel and builds a fresh entry row for
            // each item, so no controls are shared between entries.
            var entries = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<CategoryEntryViewModel>((_, _) => BuildCategoryEntryRow())
            };
            entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
            body.Children.Add(entries);

            return root;
        }
    }
}
