/*
 * Avalonia code-behind whose constructor builds the control from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Views;

public partial class SoundStoreView : UserControl
{
    public SoundStoreView()
    {
        InitializeComponent();
    }
}
