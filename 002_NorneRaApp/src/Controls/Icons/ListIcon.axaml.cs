namespace NorneRa.App.Controls.Icons;

public partial class ListIcon : IconBase
{
    /// <summary>Loads the list drawing: three rows with their bullets.</summary>
    public ListIcon() => InitializeComponent();
}
