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
    /// <summary>Letter paper, in points.</summary>
    private const double PageWidth = 612, PageHeight = 792;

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
            return (string?)$"The labels couldn't be written to {path}: {ex.Message}";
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
    /// The sheet as a one-page Letter PDF: its frames as thin lines and its texts in Helvetica, one
    /// of the fonts every PDF viewer has, so nothing is embedded.
    /// </summary>
    private static byte[] ToPdf(LabelSheet sheet)
    {
        static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        // PDF strings escape the backslash and parentheses; the fonts read the bytes as WinAnsi.
        static string Str(string text) =>
            "(" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";

        // The sheet measures from the page's top, a PDF page from its bottom.
        var content = new StringBuilder("0.5 w\n");
        foreach (var r in sheet.Rects)
            content.Append($"{N(r.X)} {N(PageHeight - r.Y - r.Height)} {N(r.Width)} {N(r.Height)} re S\n");
        foreach (var t in sheet.Texts)
            content.Append($"BT /{(t.Font == LabelFont.Bold ? "F2" : "F1")} {N(t.Size)} Tf {N(t.X)} {N(PageHeight - t.Y)} Td {Str(t.Text)} Tj ET\n");

        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] " +
            "/Resources << /Font << /F1 4 0 R /F2 5 0 R >> >> /Contents 6 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
            $"<< /Length {content.Length} >>\nstream\n{content}endstream",
            $"<< /Title {Str(sheet.Title)} >>",
        ];

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R /Info {objects.Length} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // One byte a character, so the offsets counted above hold; what Latin-1 lacks becomes '?'.
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
