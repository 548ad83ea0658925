using NorneRa.Core.Devices;
using NorneRa.Core.Scanning;

namespace NorneRa.Core.Settings;

/// <summary>The reading of a settings.dat file — the channel is null when the file is missing, unreadable or
/// holds no ADDR line.</summary>
public sealed record RadioChannelReading(bool FileExists, int? Channel);

/// <summary>
/// The device's settings.dat, whose ADDR line holds the radio channel.
/// </summary>
public static class RadioChannelFile
{
    /// <summary>The folder holding the file.</summary>
    public const string FolderName = "settings";

    public const string FileName = "settings.dat";

    /// <summary>The content used when settings.dat is missing.</summary>
    public const string DefaultContent = "ADDR 5\r\nCONTRST 5\r\nBCKLGHT 2\r\nFLLSTFMT 0\r\nLANG 0\r\nVOLLMT 0\r\nBATTYPE 2\r\nAOFFINDX 1\r\n";

    /// <summary>Whole lines, case-insensitive, whitespace around the number ignored.</summary>
    private static readonly System.Text.RegularExpressions.Regex AddrLine =
        new(@"^\s*ADDR\s+(?<n>\d+)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static string FolderPath(string rootPath) => Path.Combine(rootPath, FolderName);

    public static string FilePath(string rootPath) => Path.Combine(rootPath, FolderName, FileName);

    /// <summary>The channel from the settings.dat text — null when no numeric ADDR line parses.</summary>
    public static int? ParseChannel(string text)
    {
        foreach (string line in SplitLines(text))
        {
            System.Text.RegularExpressions.Match? match = AddrLine.Match(line);
            // A digit run too long for int fails TryParse and the loop moves on to later lines.
            if (match is { Success: true } && int.TryParse(match.Groups["n"].Value, out int channel))
            {
                return channel;
            }
        }

        return null;
    }

    /// <summary>
    /// The channel written in — the existing text's ADDR line rewritten in place, or a fresh line at the top
    /// when there is none. The text otherwise passes through line for line.
    /// </summary>
    public static string WithChannel(string text, int channel)
    {
        List<string> lines = SplitLines(text);
        string replacement = $"ADDR {channel}";

        // Only the first ADDR line is rewritten, matching the one ParseChannel reads.
        int addrIndex = lines.FindIndex(l => AddrLine.IsMatch(l));
        if (addrIndex >= 0)
        {
            lines[addrIndex] = replacement;
        }
        else
        {
            lines.Insert(0, replacement);
        }

        // Every line, the last included, ends in CRLF, whatever terminators the input had.
        return string.Concat(lines.Select(l => l + "\r\n"));
    }

    /// <summary>Reads the channel off the device; an unreadable file reads as existing with no channel.
    /// Read-only — nothing is written unless <see cref="Write"/> runs.</summary>
    public static RadioChannelReading Read(string rootPath)
    {
        string path = FilePath(rootPath);
        if (!File.Exists(path))
        {
            return new RadioChannelReading(FileExists: false, Channel: null);
        }

        try
        {
            // A file that exists but has no ADDR line reads the same as an unreadable one.
            return new RadioChannelReading(FileExists: true, Channel: ParseChannel(File.ReadAllText(path, DeviceContentsReader.TextEncoding)));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return new RadioChannelReading(FileExists: true, Channel: null);
        }
    }

    /// <summary>
    /// Writes the channel to the device's settings.dat. Returns null on success, or the reason it didn't.
    /// </summary>
    public static string? Write(DeviceProfile profile, string rootPath, int channel)
    {
        RadioChannelRange? range = profile.RadioChannel;
        if (range is null)
        {
            return $"{profile.DisplayName} doesn't have a radio channel to set.";
        }

        // Checked before any file access, so an out-of-range channel never touches the device.
        if (!range.Contains(channel))
        {
            return $"The channel must be between {range.Min} and {range.Max}.";
        }

        try
        {
            string folder = FolderPath(rootPath);
            string path = FilePath(rootPath);
            // A missing file starts from DefaultContent, whose ADDR line is then rewritten.
            string current = File.Exists(path)
                ? File.ReadAllText(path, DeviceContentsReader.TextEncoding)
                : DefaultContent;

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                // Hidden is set only when this call creates the folder; an existing folder keeps
                // its attributes.
                if (OperatingSystem.IsWindows())
                {
                    File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.Hidden);
                }
            }

            // Through a same-folder temporary, so an interrupted write leaves the existing file untouched.
            string tempPath = Path.Combine(folder, "~FXL-settings.tmp");
            // The temporary sits in the same folder so the move stays on one volume and replaces
            // the file in one step.
            File.WriteAllText(tempPath, WithChannel(current, channel), DeviceContentsReader.TextEncoding);
            File.Move(tempPath, path, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Both the read of the current file and the write land here, so either failure becomes
            // a message.
            return "The channel couldn't be written to the device: " + ex.Message;
        }
    }

    /// <summary>Lines without their terminators, trailing empty entries dropped.</summary>
    private static List<string> SplitLines(string text)
    {
        // CRLF is folded first so it doesn't turn into two breaks and leave an empty line between.
        List<string> lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        // Only trailing blanks go; blank lines inside the text pass through to WithChannel.
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return lines;
    }
}
