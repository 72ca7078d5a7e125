using System.Windows;

namespace Tellario.UI;

/// <summary>The main window: navigation on the left, the selected page on the right; everything is bound.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The content comes from XAML bound to the DataContext that App sets.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }
}
