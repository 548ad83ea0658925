/*
 * Enum with two values for how the sounds view displays content: as a sound list or as categories.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Services;
using NorneRa.Core.AutoSort;
using NorneRa.Core.Printing;
using NorneRa.Core.Scanning;

namespace NorneRa.App.ViewModels;

public enum SoundsViewMode
{
    SoundList,
    Categories
}
