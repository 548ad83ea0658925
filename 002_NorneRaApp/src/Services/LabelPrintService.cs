using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using NorneRa.Core.Printing;

namespace NorneRa.App.Services;

/// <summary>
/// Prints a label sheet the way the preview dialog describes it: the sheet is written as a
/// Letter-size PDF and opened in the OS's PDF viewer, where the user picks the printer.
/// </summary>
public sealed class LabelPrintService : ILabelPrintService
{
    /// <summary>Letter paper's width, in points.</summary>
    private const double PageWidth = 612;

    /// <inheritdoc />
    public Task<string?> PrintAsync(LabelSheet sheet) => Task.Run(() =>
    {
        var path = Path.Combine(Path.GetTempPath(), $"NorneRa labels {DateTime.Now:yyyy-MM-dd HH-mm-ss}.pdf");
        try
        {
            File.WriteAllBytes(path, ToPdf(sheet));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"The labels couldn't be written to {path}: {ex.Message}";
        }

        try
        {
            // Shell execution hands the file to the OS's PDF viewer (xdg-open on Linux).
            using var viewer = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return null;
        }
        catch (Win32Exception)
        {
            return "No PDF viewer was found to open the labels" +
                   (OperatingSystem.IsLinux() ? " (the app opens them with xdg-open, from the xdg-utils package)" : "") +
                   $". They were saved as {path}: open that file in a PDF viewer and print it from there.";
        }
    });

    /// <summary>
    /// The sheet as a Letter PDF, a page for every <see cref="Tx5lrLabels.PageHeight"/> of it: its frames as thin
    /// lines and its texts in Helvetica, one of the fonts every PDF viewer has, so nothing is embedded.
    /// </summary>
    private static byte[] ToPdf(LabelSheet sheet)
    {
        static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        // PDF strings escape the backslash and parentheses; the fonts read the bytes as WinAnsi.
        static string Str(string text) =>
            "(" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
        static int PageOf(double y) => (int)(y / Tx5lrLabels.PageHeight);

        // The sheet measures from its top, a PDF page from its bottom.
        var pages = new List<StringBuilder>();
        StringBuilder Page(double y)
        {
            while (pages.Count <= PageOf(y))
                pages.Add(new StringBuilder("0.5 w\n"));
            return pages[PageOf(y)];
        }
        static double Top(double y) => (PageOf(y) + 1) * Tx5lrLabels.PageHeight - y;
        Page(0);
        foreach (var r in sheet.Rects)
            Page(r.Y).Append($"{N(r.X)} {N(Top(r.Y) - r.Height)} {N(r.Width)} {N(r.Height)} re S\n");
        foreach (var t in sheet.Texts)
            Page(t.Y).Append($"BT /{(t.Font == LabelFont.Bold ? "F2" : "F1")} {N(t.Size)} Tf {N(t.X)} {N(Top(t.Y))} Td {Str(t.Text)} Tj ET\n");

        // Catalog, page tree, two fonts and the document info come first, then each page and its content.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{6 + 2 * i} 0 R"))}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
            $"<< /Title {Str(sheet.Title)} >>",
        };
        for (var i = 0; i < pages.Count; i++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(Tx5lrLabels.PageHeight)}] " +
                        $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {7 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {pages[i].Length} >>\nstream\n{pages[i]}endstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 5 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // One byte a character, so the offsets counted above hold; what Latin-1 lacks becomes '?'.
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
