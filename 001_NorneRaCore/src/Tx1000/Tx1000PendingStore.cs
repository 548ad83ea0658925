using System.Globalization;
using System.Text;

namespace NorneRa.Core.Tx1000;

public sealed record Tx1000PendingInfo(
    string UnitName,
    DateTime SavedAt,
    int SoundCount,
    int SequenceCount,
    bool HasGaps,
    bool HasCategories);

/// <summary>
/// Where the TX1000's new file list is kept while it waits to be sent to the unit. One folder,
/// one set of files at a time - a new save replaces the old one. Once Tx1000Transfer has sent
/// it, this folder is cleared.
/// </summary>
public sealed class Tx1000PendingStore
{
    private const string InfoFileName = "pending.txt";
    private const string CategoriesFileName = "categories.txt";

    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    // The categories file is staged in Latin-1.
    private static readonly Encoding Latin1 = Encoding.Latin1;

    public Tx1000PendingStore(string folder)
    {
        Folder = folder;
    }

    public string Folder { get; }

    public string SoundListPath => Path.Combine(Folder, Tx1000Update.SoundListFileName);
    public string CategoriesPath => Path.Combine(Folder, CategoriesFileName);
    private string InfoPath => Path.Combine(Folder, InfoFileName);

    /// <summary>Stages the files to be written to the TX1000, replacing anything already waiting.</summary>
    public void Save(Tx1000UpdatePackage package)
    {
        Directory.CreateDirectory(Folder);
        // Clearing first means a categories file from an earlier save can't outlive a package that
        // has none. It also removes the info file, so a save that fails midway leaves nothing Load
        // accepts.
        Clear();

        File.WriteAllText(SoundListPath, package.SoundListText, Utf8NoBom);
        if (package.CategoriesText is { } categories)
        {
            File.WriteAllText(CategoriesPath, categories, Latin1);
        }

        // A small key=value file describing what is waiting.
        string info =
            string.Join('\n',
                $"unit={package.UnitName}",
                $"saved={package.CreatedAt.ToString("s", CultureInfo.InvariantCulture)}",
                $"sounds={package.SoundCount}",
                $"sequences={package.SequenceCount}",
                $"gaps={package.HasGaps}",
                $"categories={package.CategoriesText is not null}") + "\n";
        // This is written last on purpose: Load needs this file, so until it exists the other
        // staged files are ignored.
        File.WriteAllText(InfoPath, info, Utf8NoBom);
    }

    /// <summary>Null when nothing is waiting, or when what's there is unreadable.</summary>
    public Tx1000PendingInfo? Load()
    {
        if (!File.Exists(InfoPath) || !File.Exists(SoundListPath))
        {
            return null;
        }

        // An info file that can't be read or is missing fields counts as nothing there.
        try
        {
            // Splitting with a limit of 2 keeps any '=' inside a value, so "unit=a=b" gives "a=b".
            // Lines without '=' are skipped.
            var fields = File.ReadAllLines(InfoPath, Utf8NoBom)
                .Select(line => line.Split('=', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => parts[1]);

            return new Tx1000PendingInfo(
                UnitName: fields["unit"],
                SavedAt: DateTime.Parse(fields["saved"], CultureInfo.InvariantCulture),
                SoundCount: int.Parse(fields["sounds"], CultureInfo.InvariantCulture),
                SequenceCount: int.Parse(fields["sequences"], CultureInfo.InvariantCulture),
                HasGaps: bool.Parse(fields["gaps"]),
                HasCategories: bool.Parse(fields["categories"]) && File.Exists(CategoriesPath));
        }
        catch (Exception ex) when (ex is IOException or KeyNotFoundException or FormatException
            or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool HasPending => Load() is not null;

    public void Clear()
    {
        foreach (var path in new[] { SoundListPath, CategoriesPath, InfoPath })
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
