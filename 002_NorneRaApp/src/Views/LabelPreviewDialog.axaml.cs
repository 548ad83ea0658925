/*
 * Draws a label sheet's rectangles and texts on a canvas at twice their point size so the user can
 * check them, then closes with true for Print and false for Cancel or Escape. Configure fills the
 * canvas and must run before the dialog is shown.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using NorneRa.Core.Printing;

namespace NorneRa.App.Views;

public partial class LabelPreviewDialog : Window
{
    private const double Scale = 2.0; // screen scale: points -> DIPs
    private static readonly Avalonia.Media.IBrush Ink = Brushes.Black;
    private static readonly FontFamily Arial = new("Arial, Helvetica, Liberation Sans, sans-serif");

    public LabelPreviewDialog()
    {
        InitializeComponent();
        PrintButton.Click += (_, _) => Close(true);
        CancelButton.Click += (_, _) => Close(false);
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };
        Opened += (_, _) => PrintButton.Focus();
    }

    public void Configure(LabelSheet sheet)
    {
        Title = "Print labels";
        IntroText.Text = sheet.Title + ". Check them over before printing.";

        // The page reaches the farthest right and bottom edges plus a 10-point margin, so an empty
        // sheet gives a 10 by 10 page (20 by 20 DIPs).
        double w = sheet.Rects.Select(r => r.X + r.Width).DefaultIfEmpty(0).Max() + 10;
        double h = sheet.Rects.Select(r => r.Y + r.Height).DefaultIfEmpty(0).Max() + 10;
        Page.Width = w * Scale;
        Page.Height = h * Scale;
        // Clearing lets Configure run again without stacking old shapes.
        Page.Children.Clear();

        foreach (var r in sheet.Rects)
        {
            var rect = new Avalonia.Controls.Shapes.Rectangle
            {
                Width = r.Width * Scale, Height = r.Height * Scale,
                Stroke = Ink, StrokeThickness = 1,
            };
            Canvas.SetLeft(rect, r.X * Scale);
            Canvas.SetTop(rect, r.Y * Scale);
            Page.Children.Add(rect);
        }
        foreach (var t in sheet.Texts)
        {
            var tb = new TextBlock
            {
                Text = t.Text,
                FontFamily = Arial,
                FontSize = t.Size * Scale,
                FontWeight = t.Font == LabelFont.Bold ? FontWeight.Bold : FontWeight.Normal,
                Foreground = Ink,
            };
            Canvas.SetLeft(tb, t.X * Scale);
            // Raising the text by 90% of its size puts it above Y, as on a baseline: size 10 at Y
            // 50 has its top at 41 points, which is 82 DIPs.
            Canvas.SetTop(tb, (t.Y - t.Size * 0.9) * Scale);
            Page.Children.Add(tb);
        }
    }
}
