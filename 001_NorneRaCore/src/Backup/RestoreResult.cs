using System.Collections.Generic;

namespace NorneRa.Core.Backup;

/// <summary>What a restore did to the device.</summary>
public sealed record RestoreResult(int FilesRestored, IReadOnlyList<string> Failures, bool DeviceWasChanged);
