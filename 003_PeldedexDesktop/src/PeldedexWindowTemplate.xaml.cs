using System.Windows;

namespace Peldedex.Desktop;

public partial class PeldedexWindowTemplate : ResourceDictionary
{
    /// <summary>
    /// Loads the XAML dictionary that holds PeldedexWindowControlTemplate.
    /// </summary>
    public PeldedexWindowTemplate()
    {
        InitializeComponent();
    }
}
