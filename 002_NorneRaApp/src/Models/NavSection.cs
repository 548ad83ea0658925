/*
 * Lists the app's navigation sections as an enum with five values.
 */
using Avalonia;

namespace NorneRa.App.Models;

public enum NavSection
{
    Sounds,
    FoxCast,
    Backup,
    SoundStore,
    Settings
}
