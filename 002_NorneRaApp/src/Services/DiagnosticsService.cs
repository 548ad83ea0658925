/*
 * Produces bug-report text and lets the user copy it or open the error-log folder.
 * DiagnosticsService gathers live inputs: the current device, the UI scale setting, runtime
 * details, the log path and the clock. It hands them to the static DiagnosticsReport.Build, which
 * formats them and appends the newest part of the error log. Failures these methods catch come
 * back as a false result or a message string instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;

using NorneRa.App.Utils;

namespace NorneRa.App.Services;

public sealed class DiagnosticsService(ISettingsService settings, IDeviceDetectionService detection) : IDiagnosticsService
{
    public string BuildReport()
    {
        var device = detection.CurrentDevice;
        // Null when no device is connected; Build then prints "none".
        var deviceLine = device is null
            ? null
            : $"{device.Profile.DisplayName}, unit {device.UnitId}, " +
              $"{ByteSizeFormatter.Format(device.FreeBytes)} free of {ByteSizeFormatter.Format(device.TotalBytes)}";

        return DiagnosticsReport.Build(
            appVersion: DiagnosticsReport.AppVersion(),
            os: RuntimeInformation.OSDescription,
            runtime: $"{RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})",
            uiScale: settings.Current.UiScale,
            deviceLine: deviceLine,
            logPath: ErrorLog.FilePath,
            now: DateTime.Now);
    }

    public async Task<bool> CopyTextAsync(string text)
    {
        try
        {
            // A main window exists only under the classic desktop lifetime. Without one the
            // clipboard is null and the copy reports false.
            var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var clipboard = TopLevel.GetTopLevel(mainWindow)?.Clipboard;
            if (clipboard is null) return false;

            await clipboard.SetTextAsync(text);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into false.
            ErrorLog.Write("Copy diagnostics", ex);
            return false;
        }
    }

    public string? OpenLogFolder()
    {
        try
        {
            var folder = Path.GetDirectoryName(ErrorLog.FilePath)!;
            // Creating the folder first gives the file manager something to open even before
            // anything has been logged.
            Directory.CreateDirectory(folder);

            // UseShellExecute opens the folder in the platform's file manager on every OS
            // (there's no single command that does this everywhere). The process is the
            // file manager; we don't own it.
            using var process = Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            // Null means success; callers show a non-null return as the error text.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or System.ComponentModel.Win32Exception
                                     or InvalidOperationException)
        {
            return $"The log folder couldn't be opened: {ex.Message}";
        }
    }
}

/// <summary>
/// The text a user pastes into a bug report, and nothing else.
/// 
/// No paths besides the log file's: other paths can reveal the OS account name or where
/// the user's own files live.
/// </summary>
public static class DiagnosticsReport
{
    public const int DefaultMaxLogChars = 8000;

    public static string AppVersion()
    {
        var version = typeof(DiagnosticsReport).Assembly.GetName().Version;
        return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    public static string Build(
        string appVersion, string os, string runtime, double uiScale,
        string? deviceLine, string logPath, DateTime now, int maxLogChars = DefaultMaxLogChars)
    {
        var report = new System.Text.StringBuilder();

        report.AppendLine("BELTELIX Programmer Legacy diagnostics");
        report.AppendLine($"Created: {now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine($"Version: {appVersion}");
        report.AppendLine($"System: {os}");
        report.AppendLine($".NET: {runtime}");
        // The 0.## format prints 1.25 as "1.25x" and 1.0 as "1x".
        report.AppendLine($"Display size: {uiScale:0.##}x");
        report.AppendLine($"Connected unit: {deviceLine ?? "none"}");
        report.AppendLine();
        report.AppendLine("Error log (newest entries):");
        report.AppendLine(ReadLogTail(logPath, maxLogChars));

        return report.ToString();
    }

    private static string ReadLogTail(string logPath, int maxChars)
    {
        try
        {
            if (!File.Exists(logPath)) return "(no errors have been logged)";

            // TrimEnd stops trailing blank lines from counting toward the length or making an
            // empty log look non-empty.
            var log = File.ReadAllText(logPath).TrimEnd();
            if (log.Length == 0) return "(the log is empty)";
            // For a 10000-character log with maxChars 8000, the last 8000 characters are kept.
            // Everything up to and including their first newline is dropped, and a note is
            // prefixed. If that tail has no newline, it is kept whole.
            if (log.Length <= maxChars) return log;

            // Keep the newest entries, so cut at a line boundary rather than mid-line.
            var tail = log[^maxChars..];
            var firstLf = tail.IndexOf('\n');
            return "(older entries left out)\n" + (firstLf >= 0 ? tail[(firstLf + 1)..] : tail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"(the log couldn't be read: {ex.Message})";
        }
    }
}
