using NorneRa.Core.Scanning;

namespace NorneRa.App.ViewModels;

/// <summary>One issue row: severity, message and file.</summary>
public sealed record IssueItem(IssueSeverity Severity, string Message, string? File = null)
{
    /// <summary>Severity word in upper case.</summary>
    public string SeverityLabel => SeverityWord(Severity, 1).ToUpperInvariant();

    /// <summary>
    /// Returns the singular word only when count is exactly 1, so zero and negative counts give the
    /// plural, e.g. 0 gives "notes".
    /// </summary>
    public static string SeverityWord(IssueSeverity severity, int count)
    {
        // Info is spelled out as "note"; every other severity uses its enum name lower-cased, so
        // renaming an enum member changes the shown word.
        var word = severity == IssueSeverity.Info ? "note" : severity.ToString().ToLowerInvariant();
        return count == 1 ? word : word + "s";
    }
}
