/*
 * Icon control deriving from IconBase; its constructor loads the paired markup.
 */
namespace NorneRa.App.Controls.Icons;

public partial class TrashIcon : IconBase
{
    public TrashIcon()
    {
        InitializeComponent();
    }
}
