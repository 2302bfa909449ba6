using System.Windows.Controls;

namespace TelveTor.App.Theme;

/// <summary>
/// The Puerto Rico flag.
/// </summary>
public partial class PuertoRicoFlag : UserControl
{
    /// <summary>
    /// Builds the visuals from the paired XAML; without it nothing renders.
    /// </summary>
    public PuertoRicoFlag() => InitializeComponent();
}
