using NorneRa.Core.Devices;
using NorneRa.Core.Scanning;

namespace NorneRa.Core.Editing;

/// <summary>
/// A rename: move the file currently called <see cref="From"/> to <see cref="To"/>.
/// A path's directory never changes.
/// </summary>
public sealed record FileRename(string From, string To);

/// <summary>
/// A file copied from <see cref="SourcePath"/> onto the device under the name <see cref="To"/>.
/// </summary>
public sealed record FileCopy(string SourcePath, string To);

/// <summary>
/// Text to write to a file in the device's sounds folder. <paramref name="FileName"/>
/// names the file as it currently stands.
/// </summary>
/// <param name="MustBeNew">
/// The file must not overwrite one that already exists on the device, unless this save
/// deletes or renames that file.
/// </param>
public sealed record TextFileWrite(string FileName, string Text, bool MustBeNew = false);
