/*
 * Contract for checking for updates and opening a download page URL, plus an enum of check
 * outcomes.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace NorneRa.App.Services;

public interface IUpdateCheckService
{
    Task<UpdateCheckResult> CheckAsync();
    bool TryOpenDownloadPage(string url);
}

public enum UpdateCheckStatus
{
    NotConfigured,
    UpToDate,
    UpdateAvailable,
    Failed
}
