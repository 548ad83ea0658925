/*
 * Contract for loading the sound library, with an optional flag to force a refresh.
 */
using System.Threading.Tasks;
using NorneRa.Core.AutoSort;

namespace NorneRa.App.Services;

public interface ISoundLibraryService
{
    Task<SoundLibraryLoadResult> LoadAsync(bool forceRefresh = false);
}
