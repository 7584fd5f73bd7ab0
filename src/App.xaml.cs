/*
 * Runs Velopack's startup hook first, then creates the WPF application, loads its XAML resources
 * and enters its message loop.
 */
using System.Windows;

namespace SelectorImpresoras;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    [STAThread]
    private static void Main( string[] args )
    {
        Velopack.VelopackApp
            .Build()
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
