using Avalonia.Controls;

namespace NorneRa.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>Loads the settings page: display size and support tools.</summary>
    public SettingsView() => InitializeComponent();
}
