/*
 * Shows each local print queue as a card, and clicking a card makes that queue the Windows default
 * through winspool's SetDefaultPrinter, then rebuilds the cards. ConfigService's saved entries,
 * matched to queues by full name, decide which queues appear, in what order, and with which
 * display name and image. The cards are rebuilt after a confirmed settings dialog and each time
 * the window is restored from the tray. Closing the window only hides it to the tray unless
 * salirRealmente has been set, which the tray's Salir item and the update path do. Once loaded,
 * the window checks for an update, asks before downloading it, and reports progress in StatusText.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SelectorImpresoras.Services;
using Velopack;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace SelectorImpresoras;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false on failure; with SetLastError, the Win32 error can be read afterwards through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport( "winspool.drv", CharSet = CharSet.Auto, SetLastError = true )]
    private static extern bool SetDefaultPrinter( string printerName );

    private System.Windows.Forms.NotifyIcon? trayIcon;
    /// <summary>
    /// The gate MainWindow_Closing checks; only the Salir menu item and the update path set it
    /// true.
    /// </summary>
    private bool salirRealmente = false;

    public MainWindow()
    {
        InitializeComponent();
        // Cards are built before the tray icon exists, and the Closing handler is attached here,
        // so the title bar's close button hides the window from the start.
        CargarImpresoras();
        ConfigurarBandeja();
        Closing += MainWindow_Closing;
        Loaded += MainWindow_Loaded;
    }

    private void CargarImpresoras()
    {
        // Clearing first makes every call a full rebuild rather than an append.
        PrinterPanel.Children.Clear();

        try
        {
            using LocalPrintServer server = new();

            using PrintQueue defaultPrinter = LocalPrintServer.GetDefaultPrintQueue();
            // The default queue's FullName is kept so each listed queue can be compared against it
            // to mark the card in use.
            string currentFullName = defaultPrinter.FullName;
            var config = Services.ConfigService.Load();

            using PrintQueueCollection colas = server.GetPrintQueues();
            // A queue with no saved entry is shown (Show defaults to true) and sorts with Order
            // 999, after any configured order below that; ties fall back to Name. Example: A with
            // Order 1, B unconfigured and C with Order 2 come out as A, C, B. If several saved
            // entries share a SystemName, the first one wins.
            var impresoras = colas
                .OrderBy(p => p.Name)
                .ToList()
                .Where( impresora =>
                    config.Printers
                        .FirstOrDefault( p =>
                            string.Equals(
                                p.SystemName,
                                impresora.FullName,
                                StringComparison.OrdinalIgnoreCase ) )
                        ?.Show ?? true )
                .OrderBy( impresora =>
                    config.Printers
                        .FirstOrDefault( p =>
                            string.Equals(
                                p.SystemName,
                                impresora.FullName,
                                StringComparison.OrdinalIgnoreCase ) )?.Order ?? 999 )
                .ThenBy( impresora => impresora.Name )
                .ToList();

            // Counts only the cards actually built, so hidden queues are left out of the status
            // total.
            int contador = 0;

            foreach ( var impresora in impresoras )
            {
                contador++;

                bool esPredeterminada =
        string.Equals(
            impresora.FullName,
            currentFullName,
            StringComparison.OrdinalIgnoreCase );

                var savedPrinter = config.Printers
                    .FirstOrDefault( p =>
                        string.Equals(
                            p.SystemName,
                            impresora.FullName,
                            StringComparison.OrdinalIgnoreCase ) );

                // A blank or whitespace DisplayName falls back to the queue's own Name.
                string displayName =
                    !string.IsNullOrWhiteSpace( savedPrinter?.DisplayName )
                    ? savedPrinter.DisplayName
                    : impresora.Name;

                // A file name inside Assets/Printers; empty makes CrearTarjeta show the default
                // glyph.
                string imagen = savedPrinter?.Image ?? "";

                // The card's Tag receives FullName, the same string SetDefaultPrinter is later
                // called with.
                Button card = CrearTarjeta(
                    displayName,
                    impresora.FullName,
                    imagen,
                    esPredeterminada );

                PrinterPanel.Children.Add( card );
            }

            // The cards keep only names, so every queue, hidden ones too, releases its handle here.
            foreach ( PrintQueue cola in colas )
            {
                cola.Dispose();
            }

            // Shows the system name of the default queue, not any saved display name.
            StatusText.Text =
                $"Predeterminada: {defaultPrinter.Name} · {contador} impresoras visibles";
        }
        catch ( Exception ex )
        {
            // Any failure here, from the print server or from loading the config, lands in this
            // message; cards added before the failure stay in the panel.
            StatusText.Text = "No se pudieron cargar las impresoras: " + ex.Message;
        }
    }

    private void ConfigurarBandeja()
    {
        // A generic icon in case the executable's own icon cannot be extracted.
        System.Drawing.Icon iconoBandeja = System.Drawing.SystemIcons.Application;

        try
        {
            string? rutaExe = Environment.ProcessPath;

            if ( !string.IsNullOrWhiteSpace( rutaExe ) )
            {
                System.Drawing.Icon? iconoExe =
                    System.Drawing.Icon.ExtractAssociatedIcon( rutaExe );

                if ( iconoExe is not null )
                    iconoBandeja = iconoExe;
            }
        }
        catch
        {
            // Si no se puede extraer el ícono del exe, se usa uno genérico.
        }

        // The icon is visible from the start, not only while the window is hidden.
        trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Text = "Selector de Impresoras",
            Icon = iconoBandeja,
            Visible = true
        };

        var menu = new System.Windows.Forms.ContextMenuStrip();
        var abrir = new System.Windows.Forms.ToolStripMenuItem( "Abrir" );
        var salir = new System.Windows.Forms.ToolStripMenuItem( "Salir" );

        abrir.Click += ( sender, e ) => MostrarVentana();

        // salirRealmente is set before Close so MainWindow_Closing lets the close through; hiding
        // and disposing the icon first removes it from the notification area.
        salir.Click += ( sender, e ) =>
        {
            salirRealmente = true;

            trayIcon.Visible = false;
            trayIcon.Dispose();

            Close();
        };

        menu.Items.Add( abrir );
        menu.Items.Add( new System.Windows.Forms.ToolStripSeparator() );
        menu.Items.Add( salir );

        trayIcon.ContextMenuStrip = menu;

        trayIcon.DoubleClick += ( sender, e ) => MostrarVentana();
    }

    private void MostrarVentana()
    {
        // Show alone leaves a minimized window minimized, so the state is reset to Normal, and the
        // taskbar entry that MainWindow_Closing removed is restored.
        Show();
        WindowState = WindowState.Normal;
        ShowInTaskbar = true;

        Activate();
        // Toggling Topmost lifts the window above the others, then drops the always-on-top state.
        Topmost = true;
        Topmost = false;
        Focus();

        // Rebuilds the cards so a default changed while the window was hidden is shown correctly.
        CargarImpresoras();
    }

    /// <summary>
    /// An async void event handler; ComprobarActualizaciones catches its own exceptions, so none
    /// escape here.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await ComprobarActualizaciones();
    }

    private async Task ComprobarActualizaciones()
    {
        try
        {
            var update = await UpdateService.BuscarActualizacionAsync();

            // A null result means there is nothing to install, and the user is not prompted.
            if ( update == null )
                return;

            var version = update.TargetFullRelease.Version.ToString();

            var respuesta = MessageBox.Show(
                "Hay una nueva versión de Selector de Impresoras disponible.\n\n" +
                "Nueva versión: " + version + "\n\n" +
                "¿Querés actualizar ahora?",
                "Actualización disponible",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information );

            if ( respuesta != MessageBoxResult.Yes )
                return;

            StatusText.Text = "Descargando actualización " + version + "...";

            await UpdateService.DescargarAsync(
                update,
                progreso =>
                {
                    // Dispatcher.Invoke runs the text update on the window's thread, whichever
                    // thread reports the progress.
                    Dispatcher.Invoke( () =>
                    {
                        StatusText.Text = $"Descargando actualización... {progreso}%";
                    } );
                } );

            StatusText.Text = "Actualización descargada. Reiniciando...";
            // The flag is set and the tray icon removed before handing off, so a close that
            // follows is not turned into a hide.
            salirRealmente = true;
            if ( trayIcon != null )
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            UpdateService.AplicarYReiniciar( update );
        }
        catch ( Exception )
        {
            // Covers failures in the check, the download and the hand-off alike, all with the same
            // message.
            StatusText.Text = "No se pudo comprobar la actualización.";
        }
    }

    private void MainWindow_Closing(
        object? sender,
        CancelEventArgs e )
    {
        // Cancelling the close keeps the process alive with only the tray icon, whose menu remains
        // the way back in or out.
        if ( !salirRealmente )
        {
            e.Cancel = true;
            Hide();
            ShowInTaskbar = false;
        }
    }

    private Button CrearTarjeta(
        string nombre,
        string nombreCompleto,
        string imagenSeleccionada,
        bool seleccionada )
    {
        // Tag carries the queue's full name for Impresora_Click; FindResource throws if the
        // PrinterCardStyle resource is missing.
        var button = new Button
        {
            Width = 245,
            Height = 255,
            Tag = nombreCompleto,
            Style = ( Style )FindResource( "PrinterCardStyle" )
        };

        // The card for the current default gets a solid blue fill with white text; the others stay
        // white with grey borders.
        if ( seleccionada )
        {
            button.Background = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb( 37, 99, 235 ) );
            button.Foreground = System.Windows.Media.Brushes.White;
            button.BorderBrush = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb( 37, 99, 235 ) );
        }
        else
        {
            button.Background = System.Windows.Media.Brushes.White;
            button.Foreground = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb( 32, 33, 36 ) );
            button.BorderBrush = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb( 226, 230, 236 ) );
        }

        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        FrameworkElement visual;
        string rutaImagen = "";

        if ( !string.IsNullOrWhiteSpace( imagenSeleccionada ) )
        {
            rutaImagen = System.IO.Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Printers",
                imagenSeleccionada );
        }

        // A missing file falls back to the printer glyph, and so does an image that fails to
        // decode, because OnLoad decodes during EndInit inside the try.
        if ( !string.IsNullOrWhiteSpace( imagenSeleccionada ) && File.Exists( rutaImagen ) )
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri( rutaImagen, UriKind.Absolute );
                bitmap.EndInit();

                visual = new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    Width = 125,
                    Height = 125,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
            }
            catch
            {
                visual = CrearIconoPredeterminado();
            }
        }
        else
        {
            visual = CrearIconoPredeterminado();
        }
        panel.Children.Add( visual );

        var title = new TextBlock
        {
            Text = nombre,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            MaxWidth = 195,
            Margin = new Thickness( 0, 15, 0, 0 )
        };

        panel.Children.Add( title );

        if ( seleccionada )
        {
            // Alpha 35 makes a faint white pill over the blue card.
            var badge = new Border
            {
                Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb( 35, 255, 255, 255 ) ),
                CornerRadius = new CornerRadius( 20 ),
                Padding = new Thickness( 12, 5, 12, 5 ),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness( 0, 12, 0, 0 )
            };

            badge.Child = new TextBlock
            {
                Text = "✓  EN USO",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White
            };

            panel.Children.Add( badge );
        }

        button.Content = panel;
        // The same click handler serves every card and tells them apart by Tag.
        button.Click += Impresora_Click;

        return button;
    }

    private FrameworkElement CrearIconoPredeterminado()
    {
        return new TextBlock
        {
            Text = "🖨️",
            FontSize = 55,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
    }

    private void Impresora_Click( object sender, RoutedEventArgs e )
    {
        if ( sender is not Button boton )
            return;

        string? nombreCompleto = boton.Tag?.ToString();

        // A card with no usable name does nothing.
        if ( string.IsNullOrWhiteSpace( nombreCompleto ) )
            return;

        bool cambiada = SetDefaultPrinter( nombreCompleto );

        // On success the cards are rebuilt so the highlight moves; on failure the old highlight
        // stays and only the status line changes.
        if ( cambiada )
        {
            CargarImpresoras();
            return;
        }

        StatusText.Text = "❌ Windows no pudo cambiar la impresora.";
    }

    private void Configuracion_Click(
    object sender,
    RoutedEventArgs e )
    {
        // Owner keeps the dialog tied to this window, and the cards are rebuilt only when the
        // dialog returns true.
        var ventana = new SettingsWindow
        {
            Owner = this
        };

        if ( ventana.ShowDialog() == true )
        {
            CargarImpresoras();
        }
    }
}
