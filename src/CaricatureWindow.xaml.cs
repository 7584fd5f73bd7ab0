/*
 * A dialog that lists the image files in the Assets/Printers folder under the app's base directory
 * as clickable tiles. The constructor builds the tiles and puts a blue border on the one whose
 * file name matches the image passed in. Clicking a tile stores its file name in SelectedImage and
 * closes the dialog with DialogResult true. Cancel closes it with false, so callers read
 * SelectedImage only after ShowDialog returns true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace SelectorImpresoras;

public partial class CaricatureWindow : Window
{
    /// <summary>
    /// File name only, without a folder, compared case-insensitively against each tile; the empty
    /// default matches no tile.
    /// </summary>
    private readonly string currentImage;

    /// <summary>
    /// Holds only a file name, as taken from the clicked tile's Tag; it stays empty when the dialog
    /// is cancelled.
    /// </summary>
    public string SelectedImage { get; private set; } = "";
    public CaricatureWindow( string currentImage = "" )
    {
        InitializeComponent();
        this.currentImage = currentImage;
        // Runs after InitializeComponent because it fills ImagesPanel and EmptyText, which exist
        // only once the XAML is loaded.
        CargarImagenes();
    }
    private void CargarImagenes()
    {
        ImagesPanel.Children.Clear();
        string carpeta = Path.Combine( AppContext.BaseDirectory, "Assets", "Printers" );

        // A missing folder shows the empty message instead of letting Directory.GetFiles throw.
        if ( !Directory.Exists( carpeta ) )
        {
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        string[] extensionesValidas =
        {
        ".png",
        ".jpg",
        ".jpeg",
        ".webp"
    };

        // The extension is lowercased before the check, so "Foto.PNG" passes and "notes.txt" does
        // not; sorting full paths in one folder orders tiles by file name.
        var archivos = Directory
            .GetFiles( carpeta )
            .Where( archivo =>
                extensionesValidas.Contains(
                    Path.GetExtension( archivo )
                        .ToLowerInvariant() ) )
            .OrderBy( f => f )
            .ToList();

        if ( archivos.Count == 0 )
        {
            EmptyText.Visibility = Visibility.Visible;
            return;
        }
        
EmptyText.Visibility = Visibility.Collapsed;

        foreach ( var archivo in archivos )
        {

            string nombreArchivo = Path.GetFileName( archivo );
            // Tag holds only the file name, which Caricatura_Click copies into SelectedImage.
            var button = new Button
            {
                Width = 160,
                Height = 175,
                Margin = new Thickness( 0, 0, 15, 15 ),
                Padding = new Thickness( 10 ),
                Background = System.Windows.Media.Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = nombreArchivo,
                BorderThickness = new Thickness( 2 )
            };

            // The case-insensitive match means "hp.png" is highlighted when currentImage is
            // "HP.PNG".
            if ( string.Equals( nombreArchivo, currentImage, StringComparison.OrdinalIgnoreCase ) )
            {
                button.BorderBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb( 37, 99, 235 ) );
            }
            else
            {
                button.BorderBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb( 220, 224, 230 ) );
            }

            var panel = new StackPanel();

            var img = new System.Windows.Controls.Image
            {
                Width = 120,
                Height = 120,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Source = CargarImagen( archivo )
            };

            var text = new TextBlock
            {
                Text = Path.GetFileNameWithoutExtension( archivo ),
                FontSize = 12,
                Margin = new Thickness( 0, 8, 0, 0 ),
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb( 70, 70, 70 ) )
            };

            panel.Children.Add( img );
            panel.Children.Add( text );

            button.Content = panel;

            button.Click += Caricatura_Click;

            ImagesPanel.Children.Add( button );
        }
    }
    private BitmapImage CargarImagen( string ruta )
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image during EndInit, so the file is not held open after the tile
        // is built.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri( ruta, UriKind.Absolute );
        bitmap.EndInit();
        return bitmap;
    }

    private void Caricatura_Click( object sender, RoutedEventArgs e )
    {
        if ( sender is not Button button )
            return;

        // A tile with no Tag yields an empty string rather than null.
        SelectedImage = button.Tag?.ToString() ?? "";

        // Setting DialogResult works only when the window was opened with ShowDialog; it throws
        // otherwise.
        DialogResult = true;
        Close();
    }


    /// <summary>
    /// SelectedImage is left untouched, so after cancelling it is still empty.
    /// </summary>
    private void Cancelar_Click( object sender, RoutedEventArgs e )
    {
        DialogResult = false;
        Close();
    }
}
