using System.Threading.Tasks;
using NorneRa.Core.Printing;

namespace NorneRa.App.Services;

/// <summary>
/// Prints a label sheet.
/// </summary>
public interface ILabelPrintService
{
    /// <summary>Sends the sheet to be printed; null when it went, else the error to show.</summary>
    Task<string?> PrintAsync(LabelSheet sheet);
}
