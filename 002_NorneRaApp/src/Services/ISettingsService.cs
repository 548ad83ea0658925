/*
 * Contract exposing the current AppSettings object and a Save call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Styling;
using NorneRa.Core.AutoSort;

namespace NorneRa.App.Services;

public interface ISettingsService
{
    Models.AppSettings Current { get; }
    void Save();
}
