namespace NorneRa.App.Controls.Icons;

public partial class GearIcon : IconBase
{
    /// <summary>Loads the gear drawing: a hub and eight teeth.</summary>
    public GearIcon() => InitializeComponent();
}
