/*
 * Contract for building a diagnostic report, copying text and opening the log folder.
 */
using System.Threading.Tasks;

namespace NorneRa.App.Services;

public interface IDiagnosticsService
{
    string BuildReport();
    Task<bool> CopyTextAsync(string text);
    string? OpenLogFolder();
}
