namespace NorneRa.App.Views;

using Avalonia.Controls;

public partial class SoundsView : UserControl;
