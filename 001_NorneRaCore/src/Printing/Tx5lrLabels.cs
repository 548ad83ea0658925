using NorneRa.Core.Devices;

namespace NorneRa.Core.Printing;

/// <summary>
/// Lays out the labels for a TX5LR remote and its unit: one small label with the unit's ID, and
/// sound-list labels of numbered names for the back of the remote, as many as the sounds need.
/// </summary>
public static class Tx5lrLabels
{
    /// <summary>Label width in points (2.5 in).</summary>
    private const double LabelWidth = 180;

    /// <summary>Label height in points (3.5 in).</summary>
    private const double LabelHeight = 252;

    /// <summary>Sound lines on one label.</summary>
    private const int LinesPerLabel = 30;

    /// <summary>A Letter page's height in points: the labels that don't fit one page continue this much further down.</summary>
    public const double PageHeight = 792;

    /// <summary>Sound-list labels on one page: two rows of three below the unit label.</summary>
    private const int LabelsPerPage = 6;

    private const double Margin = 36, Gap = 9, Padding = 8, TitleSize = 8, LineSize = 6.5, LineHeight = 7.4;
    private const int Columns = 3;

    /// <summary>The label sheet for <paramref name="sounds"/> (slot number and name): the unit's ID on the unit
    /// label, the model's name over each sound list.</summary>
    public static LabelSheet Build(DeviceProfile profile, IReadOnlyList<(int Number, string Name)> sounds, string unitId)
    {
        var rects = new List<LabelRect>();
        var texts = new List<LabelText>();
        var title = profile.DisplayName;

        // The unit label: one line, the unit's ID, to stick on the unit itself.
        rects.Add(new LabelRect(Margin, Margin, LabelWidth, 36));
        texts.Add(new LabelText(unitId, Margin + Padding, Margin + 22, 11, LabelFont.Bold));

        var labels = sounds.Chunk(LinesPerLabel).ToList();
        for (var i = 0; i < labels.Count; i++)
        {
            var x = Margin + i % Columns * (LabelWidth + Gap);
            var y = i / LabelsPerPage * PageHeight + Margin + 36 + Gap + i % LabelsPerPage / Columns * (LabelHeight + Gap);
            rects.Add(new LabelRect(x, y, LabelWidth, LabelHeight));
            var heading = labels.Count == 1 ? title : $"{title} ({i + 1}/{labels.Count})";
            texts.Add(new LabelText(heading, x + Padding, y + Padding + TitleSize, TitleSize, LabelFont.Bold));
            var baseline = y + Padding + TitleSize + 4;
            foreach (var (number, name) in labels[i])
            {
                baseline += LineHeight;
                texts.Add(new LabelText($"{number:D3} {name}", x + Padding, baseline, LineSize));
            }
        }

        return new LabelSheet($"{sounds.Count} sounds on {labels.Count} {(labels.Count == 1 ? "label" : "labels")} for the {profile.Remote.DisplayName()} remote, and one for the unit",
            rects, texts);
    }
}
