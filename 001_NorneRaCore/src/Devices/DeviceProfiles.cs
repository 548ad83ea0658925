using NorneRa.Core.FoxCast;

namespace NorneRa.Core.Devices;

/// <summary>
/// The catalogue of device profiles, one per <see cref="DeviceModel"/>, which detection matches
/// a drive's volume label against. Each profile holds only what the code tells of its model: the
/// FOXCAST command set of its family, the sound count that set implies, the X24's stray-file
/// rule; everything else keeps the profile's defaults. The volume label is the model's name in
/// upper case. Where the code names no remote for a model, the catalogue pairs one model with
/// each remote feature the app handles: the X24 with its TX24, the NX4 with the TX1000 (which
/// needs its file list updated), the FUR with the TX5LR (printed labels, a radio channel) and with sequences numbered
/// without gaps.
/// </summary>
public static class DeviceProfiles
{
    /// <summary>The sound formats the app reads (<c>SoundLength</c>): plain and scrambled.</summary>
    private static readonly string[] SoundExtensions = [".wav", ".mp3", ".ogg", ".24b", ".16b", ".fxp"];

    /// <summary>Every model's profile, in the order of <see cref="DeviceModel"/>.</summary>
    public static IReadOnlyList<DeviceProfile> All { get; } = Enum.GetValues<DeviceModel>().Select(Create).ToList();

    private static DeviceProfile Create(DeviceModel model)
    {
        var foxCast = model switch
        {
            DeviceModel.X24 => FoxCastCommandSets.X24,
            DeviceModel.FUR => FoxCastCommandSets.FuryLegacy(),
            DeviceModel.NX4 => FoxCastCommandSets.Nx4(),
            _ => FoxCastCommandSet.None,
        };
        return new DeviceProfile
        {
            Model = model,
            DisplayName = model.ToString(),
            VolumeLabel = model.ToString().ToUpperInvariant(),
            Remote = model switch
            {
                DeviceModel.X24 => RemoteType.Tx24,
                DeviceModel.NX4 => RemoteType.Tx1000,
                DeviceModel.FUR => RemoteType.Tx5lr,
                _ => RemoteType.None,
            },
            NeedsTx1000Update = model == DeviceModel.NX4,
            Labels = model == DeviceModel.FUR ? new Printing.LabelSpec() : null,
            RadioChannel = model == DeviceModel.FUR ? RadioChannelRange.Sixteen : null,
            RequiresContiguousSequences = model == DeviceModel.FUR,
            PlayableExtensions = SoundExtensions,
            UnsupportedExtensions = [],
            FoxCastCommands = foxCast,
            // A unit has as many sounds as its FOXCAST set can play: sounds 0 to the "Sound" maximum.
            SlotCount = foxCast.Find("S")?.Args[0].Max + 1 ?? 1000,
            StrayFiles = model == DeviceModel.X24 ? StrayFileRule.X24Lineage : StrayFileRule.None,
        };
    }
}
