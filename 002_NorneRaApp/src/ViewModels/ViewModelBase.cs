using CommunityToolkit.Mvvm.ComponentModel;

namespace NorneRa.App.ViewModels;

/// <summary>
/// The base of every view model: property change notification from CommunityToolkit.Mvvm.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
