using NorneRa.App.Services;

namespace NorneRa.Tests.Sounds;

/// <summary>Plugs in a stand-in drive folder through the app's own detection.</summary>
internal static class StandInDrive
{
    /// <summary>Starts <paramref name="detection"/> and returns once <paramref name="session"/> has scanned the
    /// device it found.</summary>
    public static async Task ConnectAsync(DeviceDetectionService detection, DeviceSession session)
    {
        var scanned = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.StateChanged += (_, _) =>
        {
            if (session.Snapshot is not null && !session.IsScanning) scanned.TrySetResult();
        };
        detection.Start();
        await scanned.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
