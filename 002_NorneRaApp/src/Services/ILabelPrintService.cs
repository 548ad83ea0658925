using System.Threading.Tasks;
using NorneRa.Core.Printing;

namespace NorneRa.App.Services;

/// <summary>
/// Prints a label sheet; returns null once printed, otherwise the error to show.
/// </summary>
public interface ILabelPrintService
{
    Task<string?> PrintAsync(LabelSheet sheet);
}
