using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace NorneRa.App.Views;

public partial class SoundsView : UserControl
{
    private partial class XamlClosure_6
    {
        /// <summary>
        /// Builds one slot row; all bindings are relative to the row's data context, so each row
        /// reflects the slot item it is templated for.
        /// </summary>
        public static object? Build_6(IServiceProvider serviceProvider)
        {
            // The root object is the SoundsView, which owns the pointer and drag handlers wired
            // below; the cast fails if the template is hosted under another root.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var view = (SoundsView)rootProvider.RootObject;

            // Columns are slot number, name, badges, duration and size; the badge column is Auto,
            // so the name column gives up width when badges show and its text is trimmed with an
            // ellipsis.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("52,*,Auto,70,80"),
                Margin = new Thickness(8, 0, 8, 0),
                Height = 30
            };
            row.Classes.Add("slotRow");
            row.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            // Direct plus Bubble means presses on the child text blocks and badges still reach the
            // row handler, so the whole row acts as one drag source.
            row.AddHandler(InputElement.PointerPressedEvent, view.SlotRow_OnPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            row.AddHandler(InputElement.PointerMovedEvent, view.SlotRow_OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            // Without AllowDrop the row never raises DragOver or Drop, so the handlers below would
            // not fire.
            DragDrop.SetAllowDrop(row, true);
            row.AddHandler(DragDrop.DragOverEvent, view.SlotRow_OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            // DragLeave goes to a handler shared with other drop targets, so leaving a row runs
            // the same cleanup as leaving those targets.
            row.AddHandler(DragDrop.DragLeaveEvent, view.DropTarget_OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            row.AddHandler(DragDrop.DropEvent, view.SlotRow_OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            var slotNumber = new TextBlock();
            row.Children.Add(slotNumber);
            Grid.SetColumn(slotNumber, 0);
            slotNumber.Bind(TextBlock.TextProperty, new Binding("Number"));
            slotNumber.Classes.Add("slotNumber");
            // The "empty" class is toggled from IsEmpty so styles can dim both the number and the
            // name of an unused slot.
            slotNumber.BindClass("empty", new Binding("IsEmpty"), null!);
            slotNumber.VerticalAlignment = VerticalAlignment.Center;

            var namePanel = new StackPanel();
            row.Children.Add(namePanel);
            Grid.SetColumn(namePanel, 1);
            namePanel.Orientation = Orientation.Horizontal;
            namePanel.VerticalAlignment = VerticalAlignment.Center;

            var slotName = new TextBlock();
            namePanel.Children.Add(slotName);
            slotName.Bind(TextBlock.TextProperty, new Binding("Name"));
            slotName.Classes.Add("slotName");
            slotName.BindClass("empty", new Binding("IsEmpty"), null!);
            slotName.BindClass("renamed", new Binding("IsRenamed"), null!);
            slotName.TextTrimming = TextTrimming.CharacterEllipsis;

            var movedFrom = new TextBlock();
            namePanel.Children.Add(movedFrom);
            movedFrom.Classes.Add("movedFrom");
            movedFrom.Bind(TextBlock.TextProperty, new Binding("MovedFromText"));
            // The moved-from note takes no space unless IsMoved is true, since hidden children are
            // skipped by the StackPanel layout.
            movedFrom.Bind(Visual.IsVisibleProperty, new Binding("IsMoved"));

            var badges = new StackPanel();
            row.Children.Add(badges);
            Grid.SetColumn(badges, 2);
            badges.Orientation = Orientation.Horizontal;
            badges.Spacing = 6;
            badges.Margin = new Thickness(8, 0, 8, 0);
            badges.VerticalAlignment = VerticalAlignment.Center;

            var newBadge = new Border();
            badges.Children.Add(newBadge);
            newBadge.Classes.Add("badge");
            newBadge.Classes.Add("new");
            newBadge.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
            newBadge.Child = new TextBlock
            {
                Text = "NEW",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold
            };

            var statusBadge = new Border();
            badges.Children.Add(statusBadge);
            statusBadge.Classes.Add("badge");
            // The status badge shares the "badge" class and adds "error" only while StatusIsError
            // is true; the duplicate badge always carries "error".
            statusBadge.BindClass("error", new Binding("StatusIsError"), null!);
            statusBadge.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
            var statusText = new TextBlock();
            statusBadge.Child = statusText;
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.FontSize = 9;
            statusText.FontWeight = FontWeight.SemiBold;

            var duplicateBadge = new Border();
            badges.Children.Add(duplicateBadge);
            duplicateBadge.Classes.Add("badge");
            duplicateBadge.Classes.Add("error");
            duplicateBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDuplicate"));
            duplicateBadge.Child = new TextBlock
            {
                Text = "DUPLICATE #",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold
            };

            var firstDetail = new TextBlock();
            row.Children.Add(firstDetail);
            Grid.SetColumn(firstDetail, 3);
            firstDetail.Bind(TextBlock.TextProperty, new Binding("DurationText"));
            firstDetail.FontSize = 11;
            firstDetail.VerticalAlignment = VerticalAlignment.Center;
            // The brush is looked up once while the row is built, so a later change to
            // TextSecondaryBrush does not reach existing rows.
            firstDetail.Foreground = new StaticResourceExtension("TextSecondaryBrush").ProvideValue(serviceProvider) as IBrush;

            var secondDetail = new TextBlock();
            row.Children.Add(secondDetail);
            Grid.SetColumn(secondDetail, 4);
            secondDetail.Bind(TextBlock.TextProperty, new Binding("SizeText"));
            secondDetail.FontSize = 11;
            secondDetail.VerticalAlignment = VerticalAlignment.Center;
            secondDetail.HorizontalAlignment = HorizontalAlignment.Right;
            secondDetail.Foreground = new StaticResourceExtension("TextSecondaryBrush").ProvideValue(serviceProvider) as IBrush;

            return row;
        }
    }
}
