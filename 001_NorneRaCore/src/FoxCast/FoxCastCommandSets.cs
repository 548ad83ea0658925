namespace NorneRa.Core.FoxCast;

/// <summary>
/// The command set for each machine family - the command letters, their argument ranges, the
/// commands a sequence may start with and the number of steps a unit reads.
///
/// Volume, pause, sound and the endings are shared by most families, so mostly the ranges, the
/// number of sounds and the extra commands differ from one family to the next.
/// </summary>
public static class FoxCastCommandSets
{
    // The foxmotion and pitch effects, shared by Family B and Family C.
    private static FoxCastCommandSpec[] FoxEffects() => new[]
    {
        new FoxCastCommandSpec(
            "M", "FOXMOTION",
            "Fade audio between the internal and external speaker to suggest movement, at this speed. Goes directly after a sound.",
            new[] { new FoxCastArgSpec("Speed", Min: 0, Max: 4) },
            MustFollow: "S"),
        new FoxCastCommandSpec(
            "B", "FOXPITCH",
            "Bend the pitch of the sound before it: 0 is lower, 10 is normal, 19 is higher. Goes directly after a sound.",
            new[] { new FoxCastArgSpec("Pitch", Min: 0, Max: 19) },
            MustFollow: "S"),
    };

    // "Play sound" is identical in every family apart from how many sounds the unit has.
    private static FoxCastCommandSpec Sound(int maxSound) => new(
        "S", "Play sound",
        "Play a sound, optionally several times in a row.",
        new[]
        {
            new FoxCastArgSpec("Sound", Min: 0, Max: maxSound),
            new FoxCastArgSpec("Times", Min: 1, Max: 100, true, Default: 1),
        });

    // The three ways a sequence ends - identical in every family down to the letter and the labels.
    private static FoxCastCommandSpec[] Endings() => new[]
    {
        new FoxCastCommandSpec("J", "Jukebox", "End: play the next sequence on the device.", Args: System.Array.Empty<FoxCastArgSpec>(), IsEnding: true),
        new FoxCastCommandSpec("R", "Repeat",  "End: play this sequence again until interrupted.", Args: System.Array.Empty<FoxCastArgSpec>(), IsEnding: true),
        new FoxCastCommandSpec("Q", "Quit",    "End: go silent.", Args: System.Array.Empty<FoxCastArgSpec>(), IsEnding: true),
    };

    // The Fury and the Legacy: sound, volume, pause, decoy and the endings. A sequence starts
    // with a volume or a pause.
    public static FoxCastCommandSet FuryLegacy(int maxSound = 499) => new()
    {
        Commands = new[]
        {
            new FoxCastCommandSpec("S", "Play sound",
                "Play a sound, optionally several times in a row.",
                new[]
                {
                    new FoxCastArgSpec("Sound", Min: 0, Max: maxSound),
                    new FoxCastArgSpec("Times", Min: 1, Max: 100, true, Default: 1),
                }),
            new FoxCastCommandSpec("V", "Volume", "Set the volume level.",
                new[] { new FoxCastArgSpec("Level", Min: 0, Max: 40) }),
            new FoxCastCommandSpec("P", "Pause", "Stay silent for about this many seconds.",
                new[] { new FoxCastArgSpec("Seconds", Min: 0, Max: 99999) },
                Time: FoxCastTime.Seconds),
            new FoxCastCommandSpec("D", "Decoy", "Turn the decoy on (1) or off (0).",
                new[] { new FoxCastArgSpec("On/off", Min: 0, Max: 1, Labels: new[] { "Off", "On" }) }),
        }.Concat(Endings()).ToArray(),
        AllowedFirstCommands = new[] { "V", "P" },
        StartWithCommands = new[] { "V" },
        VolumeCommand = "V",
        JukeboxCommand = "J",
        MaxSteps = 100,
    };

    // Family B: the Fury's set plus the foxmotion and pitch effects and a decoy.
    public static FoxCastCommandSet FamilyB() => new FoxCastCommandSet
    {
        Commands = new FoxCastCommandSpec[]
        {
            Sound(999),
            new FoxCastCommandSpec("V", "Volume", "Set the volume level.",
                new[] { new FoxCastArgSpec("Level", Min: 0, Max: 40) }),
            new FoxCastCommandSpec("P", "Pause", "Stay silent for about this many seconds.",
                new[] { new FoxCastArgSpec("Seconds", Min: 0, Max: 99999) },
                Time: FoxCastTime.Seconds),
        }.Concat(FoxEffects()).Concat(new[]
        {
            new FoxCastCommandSpec("D", "Decoy", "Turn the decoy on (1) or off (0).",
                new[] { new FoxCastArgSpec("On/off", Min: 0, Max: 1, Labels: new[] { "Off", "On" }) }),
        }).Concat(Endings()).ToArray(),
        AllowedFirstCommands = new[] { "V", "P" },
        StartWithCommands = new[] { "V" },
        VolumeCommand = "V",
        JukeboxCommand = "J",
        MaxSteps = 2048,
    };

    // Family C: sound, volume, pauses in seconds and minutes, a random pause, the effects,
    // a loop, an aux line and a decoy.
    public static FoxCastCommandSet FamilyC() => new FoxCastCommandSet
    {
        Commands = new FoxCastCommandSpec[]
        {
            Sound(999),
            new FoxCastCommandSpec("V", "Volume", "Set the volume level.",
                new[] { new FoxCastArgSpec("Level", Min: 0, Max: 40) }),
            new FoxCastCommandSpec("P", "Pause", "Stay silent for about this many seconds.",
                new[] { new FoxCastArgSpec("Seconds", Min: 1, Max: 600) },
                Time: FoxCastTime.Seconds),
            new FoxCastCommandSpec("H", "Long pause", "Stay silent for this many minutes.",
                new[] { new FoxCastArgSpec("Minutes", Min: 1, Max: 1440) },
                Time: FoxCastTime.Minutes),
            new FoxCastCommandSpec("W", "Random pause", "Stay silent for a random number of minutes between the two values.",
                new[]
                {
                    new FoxCastArgSpec("From (minutes)", Min: 1, Max: 120),
                    new FoxCastArgSpec("To (minutes)", Min: 2, Max: 120),
                },
                SecondMustExceedFirst: true, Time: FoxCastTime.RandomMinutes),
        }.Concat(FoxEffects()).Concat(new[]
        {
            new FoxCastCommandSpec("L", "Loop start", "Repeat the steps up to the loop end for this many minutes. Loops can't be nested.",
                new[] { new FoxCastArgSpec("Minutes", Min: 1, Max: 1440) },
                false, null, FoxCastLoopRole.Start),
            new FoxCastCommandSpec("E", "Loop end", "The end of the steps a loop repeats.",
                Array.Empty<FoxCastArgSpec>(), false, null, FoxCastLoopRole.End),
            new FoxCastCommandSpec("A", "Aux line", "Turn the auxiliary signal line on (1) or off (0).",
                new[] { new FoxCastArgSpec("On/off", Min: 0, Max: 1, Labels: new[] { "Off", "On" }) }),
            new FoxCastCommandSpec("D", "Decoy", "Turn the decoy on (1) or off (0).",
                new[] { new FoxCastArgSpec("On/off", Min: 0, Max: 1, Labels: new[] { "Off", "On" }) }),
        }).Concat(Endings()).ToArray(),
        AllowedFirstCommands = new[] { "V", "P" },
        StartWithCommands = new[] { "V" },
        VolumeCommand = "V",
        JukeboxCommand = "J",
        MaxSteps = 512,
        AllowsComments = true,
    };

    // The NX4 family: sound, pauses in seconds and minutes, a loop and the repeat and quit
    // endings - no volume, no jukebox. A sequence may start with a sound, a pause or a loop.
    public static FoxCastCommandSet Nx4() => new FoxCastCommandSet
    {
        Commands = new[]
        {
            new FoxCastCommandSpec("S", "Play sound", "Play a sound, optionally several times in a row.",
                new[]
                {
                    new FoxCastArgSpec("Sound", Min: 0, Max: 74),
                    new FoxCastArgSpec("Times", Min: 1, Max: 99, true, Default: 1),
                }),
            new FoxCastCommandSpec("P", "Pause", "Stay silent for about this many seconds.",
                new[] { new FoxCastArgSpec("Seconds", Min: 1, Max: 600) },
                Time: FoxCastTime.Seconds),
            new FoxCastCommandSpec("M", "Long pause", "Stay silent for this many minutes.",
                new[] { new FoxCastArgSpec("Minutes", Min: 1, Max: 1440) },
                Time: FoxCastTime.Minutes),
            new FoxCastCommandSpec("L", "Loop start", "Repeat the steps up to the loop end for this many minutes. Loops can't be nested.",
                new[] { new FoxCastArgSpec("Minutes", Min: 1, Max: 1440) },
                false, null, FoxCastLoopRole.Start),
            new FoxCastCommandSpec("E", "Loop end", "The end of the steps a loop repeats.",
                Array.Empty<FoxCastArgSpec>(), false, null, FoxCastLoopRole.End),
            new FoxCastCommandSpec("R", "Repeat", "End: play this sequence again until interrupted.",
                Array.Empty<FoxCastArgSpec>(), IsEnding: true),
            new FoxCastCommandSpec("Q", "Quit", "End: go silent.",
                Array.Empty<FoxCastArgSpec>(), IsEnding: true),
        },
        AllowedFirstCommands = new[] { "S", "P", "M", "L" },
        StartWithCommands = new[] { "S", "P", "M", "L" },
        MaxSteps = 50,
        AllowsComments = true,
    };

    // Family D: the volume range, the number of sounds, the repeat count and the step limit
    // vary by unit; the commands are those of Family C without the effects.
    public static FoxCastCommandSet FamilyD(int maxVolume, int maxSound, int maxRepeat = 99, int maxSteps = 50) => new FoxCastCommandSet
    {
        Commands = new[]
        {
            new FoxCastCommandSpec("S", "Play sound", "Play a sound, optionally several times in a row.",
                new[]
                {
                    new FoxCastArgSpec("Sound", Min: 0, Max: maxSound),
                    new FoxCastArgSpec("Times", Min: 1, Max: maxRepeat, true, Default: 1),
                }),
            new FoxCastCommandSpec("V", "Volume", "Set the volume level.",
                new[] { new FoxCastArgSpec("Level", Min: 0, Max: maxVolume) }),
            new FoxCastCommandSpec("P", "Pause", "Stay silent for about this many seconds.",
                new[] { new FoxCastArgSpec("Seconds", Min: 1, Max: 600) },
                Time: FoxCastTime.Seconds),
            new FoxCastCommandSpec("M", "Long pause", "Stay silent for this many minutes.",
                new[] { new FoxCastArgSpec("Minutes", Min: 1, Max: 1440) },
                Time: FoxCastTime.Minutes),
            new FoxCastCommandSpec("W", "Random pause", "Stay silent for a random number of minutes between the two values.",
                new[]
                {
                    new FoxCastArgSpec("From (minutes)", Min: 1, Max: 120),
                    new FoxCastArgSpec("To (minutes)", Min: 2, Max: 120),
                },
                SecondMustExceedFirst: true, Time: FoxCastTime.RandomMinutes),
            new FoxCastCommandSpec("L", "Loop start", "Repeat the steps up to the loop end for this many minutes. Loops can't be nested.",
                new[] { new FoxCastArgSpec("Minutes", Min: 1, Max: 1440) },
                false, null, FoxCastLoopRole.Start),
            new FoxCastCommandSpec("E", "Loop end", "The end of the steps a loop repeats.",
                Array.Empty<FoxCastArgSpec>(), false, null, FoxCastLoopRole.End),
            new FoxCastCommandSpec("A", "Aux line", "Turn the auxiliary signal line on (1) or off (0).",
                new[] { new FoxCastArgSpec("On/off", Min: 0, Max: 1, Labels: new[] { "Off", "On" }) }),
            new FoxCastCommandSpec("D", "Decoy", "Turn the decoy on (1) or off (0).",
                new[] { new FoxCastArgSpec("On/off", Min: 0, Max: 1, Labels: new[] { "Off", "On" }) }),
        }.Concat(Endings()).ToArray(),
        AllowedFirstCommands = new[] { "V", "P" },
        StartWithCommands = new[] { "V" },
        VolumeCommand = "V",
        JukeboxCommand = "J",
        MaxSteps = maxSteps,
        AllowsComments = true,
    };

    // The X24: sound, volume, pause, foxmotion, decoy and the endings.
    public static readonly FoxCastCommandSet X24 = new FoxCastCommandSet
    {
        Commands = new[]
        {
            new FoxCastCommandSpec("S", "Play sound", "Play a sound, optionally several times in a row.",
                new[]
                {
                    new FoxCastArgSpec("Sound", Min: 0, Max: 999),
                    new FoxCastArgSpec("Times", Min: 1, Max: 100, true, Default: 1),
                }),
            new FoxCastCommandSpec("V", "Volume", "Set the volume level.",
                new[] { new FoxCastArgSpec("Level", Min: 0, Max: 40) }),
            new FoxCastCommandSpec("P", "Pause", "Stay silent for about this many seconds.",
                new[] { new FoxCastArgSpec("Seconds", Min: 0, Max: 99999) },
                Time: FoxCastTime.Seconds),
            new FoxCastCommandSpec("M", "FOXMOTION", "Fade audio between the internal and external speaker to suggest movement, at this speed. Goes directly after a sound.",
                new[] { new FoxCastArgSpec("Speed", Min: 0, Max: 4) },
                MustFollow: "S"),
            new FoxCastCommandSpec("D", "Decoy", "Turn the decoy on (1) or off (0).",
                new[] { new FoxCastArgSpec("On/off", Min: 0, Max: 1, Labels: new[] { "Off", "On" }) }),
            new FoxCastCommandSpec("J", "Jukebox", "End: play the next sequence on the device.",
                Array.Empty<FoxCastArgSpec>(), IsEnding: true),
            new FoxCastCommandSpec("R", "Repeat", "End: play this sequence again until interrupted.",
                Array.Empty<FoxCastArgSpec>(), IsEnding: true),
            new FoxCastCommandSpec("Q", "Quit", "End: go silent.",
                Array.Empty<FoxCastArgSpec>(), IsEnding: true),
        },
        AllowedFirstCommands = new[] { "V", "P" },
        StartWithCommands = new[] { "V" },
        VolumeCommand = "V",
        JukeboxCommand = "J",
        MaxSteps = 100,
    };
}
