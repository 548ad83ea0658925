/*
 * Builds an IconBase control; its constructor loads the paired AXAML markup, which supplies all of
 * the drawn content.
 */
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class PrinterIcon : IconBase
{
    public PrinterIcon()
    {
        InitializeComponent();
    }
}
