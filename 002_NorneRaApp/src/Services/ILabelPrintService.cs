using System.Threading.Tasks;
using NorneRa.Core.Printing;

namespace NorneRa.App.Services;

/// <summary>
/// Prints a label sheet and returns a status string describing the outcome.
/// </summary>
public interface ILabelPrintService
{
    Task<string?> PrintAsync(LabelSheet sheet);
}
