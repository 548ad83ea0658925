using System.ComponentModel;
using System.Diagnostics;

namespace NorneRa.App.Services;

/// <summary>
/// Ejects a device's drive with the OS's own command: <c>eject</c> (found on PATH) on Linux,
/// <c>diskutil eject</c> on macOS, the shell's Eject verb on Windows. A failure comes back as
/// the result's message, never as an exception.
/// </summary>
public sealed class DeviceEjectService : IDeviceEjectService
{
    public async Task<DeviceEjectResult> EjectAsync(ConnectedDevice device)
    {
        var start = EjectCommand(device.RootPath);
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.UseShellExecute = false;
        try
        {
            using var process = Process.Start(start)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = await process.StandardError.ReadToEndAsync();
            await stdout;
            await process.WaitForExitAsync();
            return process.ExitCode == 0
                ? new DeviceEjectResult(true, null)
                : new DeviceEjectResult(false, stderr.Trim() is { Length: > 0 } message
                    ? message
                    : $"{start.FileName} stopped with code {process.ExitCode}.");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return new DeviceEjectResult(false, $"Couldn't run {start.FileName}: {ex.Message}");
        }
    }

    private static ProcessStartInfo EjectCommand(string rootPath)
    {
        if (OperatingSystem.IsWindows())
        {
            var drive = rootPath.Replace("'", "''");
            return new ProcessStartInfo("powershell", ["-NoProfile", "-Command",
                $"(New-Object -ComObject Shell.Application).Namespace(17).ParseName('{drive}').InvokeVerb('Eject')"]);
        }
        if (OperatingSystem.IsMacOS())
            return new ProcessStartInfo("diskutil", ["eject", rootPath]);
        return new ProcessStartInfo("eject", [rootPath]);
    }
}
