/*
 * Builds an editable card for each local print queue and writes the edits back to the saved
 * configuration. The constructor loads the configuration once, and CargarImpresoras uses it to
 * order the cards and fill each card's checkbox, name box and picture. A PrinterEditor per queue,
 * keyed by the queue's full name, keeps the controls whose values are read at save time. The up
 * and down buttons only rearrange cards in PrintersPanel, and the caricature button changes the
 * editor's image through a modal CaricatureWindow. Guardar_Click copies the editor values into the
 * configuration, numbers the cards in their on-screen order, updates the startup entry and saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using SelectorImpresoras.Models;
using SelectorImpresoras.Services;

namespace SelectorImpresoras
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Loaded once and edited in place; nothing reaches disk until Guardar_Click calls Save.
        /// </summary>
        private readonly AppConfig config;

        /// <summary>
        /// Keyed by queue FullName. Because entries are set through the indexer, a repeated full
        /// name keeps only the last editor.
        /// </summary>
        private readonly Dictionary<string, PrinterEditor> printerEditors =
            new Dictionary<string, PrinterEditor>();

        public SettingsWindow()
        {
            // Must run first, because it creates the named elements PrintersPanel and
            // StartupCheckBox used below.
            InitializeComponent();

            config = ConfigService.Load();

            // Needs config already loaded, since the cards are sorted and filled from it.
            CargarImpresoras();

            // This checkbox reflects the registry, not the JSON file.
            StartupCheckBox.IsChecked = StartupService.IsEnabled();
        }

        private void CargarImpresoras()
        {
            // Clearing both the panel and the editors lets the method run again without duplicate
            // cards or stale editors.
            PrintersPanel.Children.Clear();
            printerEditors.Clear();

            // The print server is disposed when the method returns.
            using var server = new LocalPrintServer();

            // Cards are sorted by the saved Order of the preference whose SystemName matches the
            // queue's FullName, ignoring case, or by 999 when none matches; ties are broken by
            // queue Name. For example, saved orders 2 and 1 plus two unsaved queues give the
            // order-1 queue, then the order-2 queue, then the two unsaved ones alphabetically.
            foreach (var impresora in server
                    .GetPrintQueues()
                    .OrderBy(p =>
                        config.Printers
                              .FirstOrDefault(x =>
                                  string.Equals(
                                      x.SystemName,
                                      p.FullName,
                                      StringComparison.OrdinalIgnoreCase))?.Order
                        ?? 999)
                    .ThenBy(p => p.Name)
                    .ToList())
            {
                // Uses the same case-insensitive match as the sort and is null for a printer with
                // no saved preference.
                var actual = config.Printers.FirstOrDefault(p =>
                    string.Equals(
                        p.SystemName,
                        impresora.FullName,
                        StringComparison.OrdinalIgnoreCase));

                // Printers without a preference start visible.
                bool mostrar = actual?.Show ?? true;

                // A blank saved name falls back to the queue's short Name. On save, however, a
                // blank box stores the full system name.
                string nombre =
                    string.IsNullOrWhiteSpace(actual?.DisplayName)
                        ? impresora.Name
                        : actual.DisplayName;

                // Tag carries the FullName so that Guardar_Click can map each card's position to
                // its preference.
                var tarjeta = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(
                        Color.FromRgb(225, 229, 234)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(20),
                    Margin = new Thickness(0,0,0,15),
                    Tag = impresora.FullName
                };

                var panel = new StackPanel();

                var check = new CheckBox
                {
                    Content = impresora.Name,
                    IsChecked = mostrar,
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    Tag = impresora.FullName
                };

                var label = new TextBlock
                {
                    Text = "Nombre visible",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(
                        Color.FromRgb(112,117,122)),
                    Margin = new Thickness(0,15,0,5)
                };

                var textbox = new TextBox
                {
                    Text = nombre,
                    FontSize = 15,
                    Padding = new Thickness(10,7,10,7),
                    Height = 38
                };

                // Holds references to the live controls, which are read only at save time;
                // SelectedImage starts from the saved image or is empty.
                var editor = new PrinterEditor
                {
                    CheckBox = check,
                    DisplayNameTextBox = textbox,
                    SelectedImage = actual?.Image ?? ""
                };

                var tituloCaricatura = new TextBlock
                {
                    Text = "Caricatura",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(
                        Color.FromRgb(112,117,122)),
                    Margin = new Thickness(0,15,0,8)
                };

                var grid = new Grid
                {
                    Height = 120
                };

                // The first column has a fixed width for the preview, and the button takes the
                // remaining width.
                grid.ColumnDefinitions.Add(
                    new ColumnDefinition
                    {
                        Width = new GridLength(120)
                    });

                grid.ColumnDefinitions.Add(
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    });
				
				var tituloOrden = new TextBlock
				{
					Text = "Orden en inicio",
					FontSize = 12,
					Foreground = new SolidColorBrush(
						Color.FromRgb(112,117,122)),
					Margin = new Thickness(0,15,0,8)
				};

				var panelOrden = new StackPanel
				{
					Orientation = System.Windows.Controls.Orientation.Horizontal
				};

				var btnSubir = new Button
				{
					Content = "↑  Subir",
					Width = 100,
					Height = 36,
					Margin = new Thickness(0,0,10,0),
					Cursor = System.Windows.Input.Cursors.Hand
				};

				var btnBajar = new Button
				{
					Content = "↓  Bajar",
					Width = 100,
					Height = 36,
					Cursor = System.Windows.Input.Cursors.Hand
				};

				// tarjeta is declared inside the loop, so each pair of buttons moves only its own
				// card.
				btnSubir.Click += (sender, args) =>
				{
					MoverTarjeta(tarjeta, -1);
				};

				btnBajar.Click += (sender, args) =>
				{
					MoverTarjeta(tarjeta, 1);
				};

				panelOrden.Children.Add(btnSubir);
				panelOrden.Children.Add(btnBajar);

                var preview = new System.Windows.Controls.Image
                {
                    Width = 90,
                    Height = 90,
                    Stretch = Stretch.Uniform
                };

                var preCaricatura = new Border
                {
                    Width = 105,
                    Height = 105,
                    Background = new SolidColorBrush(
                        Color.FromRgb(245,247,251)),
                    BorderBrush = new SolidColorBrush(
                        Color.FromRgb(220,224,230)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Child = preview
                };

                var seleccionarBoton = new Button
                {
                    Content = "Elegir caricatura",
                    Width = 150,
                    Height = 40,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(15,0,0,0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                Grid.SetColumn(preCaricatura, 0);
                Grid.SetColumn(seleccionarBoton, 1);

                grid.Children.Add(preCaricatura);
                grid.Children.Add(seleccionarBoton);

                // Shows the saved picture before any user action.
                ActualizarPreview(preview, editor.SelectedImage);

                seleccionarBoton.Click += (sender, args) =>
                {
                    var selector = new CaricatureWindow(
                        editor.SelectedImage);

                    selector.Owner = this;

                    // Only a true result takes the new image; closing or cancelling the picker
                    // keeps the previous one.
                    if (selector.ShowDialog() == true)
                    {
                        editor.SelectedImage = selector.SelectedImage;

                        ActualizarPreview(preview, editor.SelectedImage);
                    }
                };

                // The order of these additions sets the top-to-bottom layout inside the card.
                panel.Children.Add(check);
                panel.Children.Add(label);
                panel.Children.Add(textbox);
                panel.Children.Add(tituloCaricatura);
                panel.Children.Add(grid);
                panel.Children.Add(tituloOrden);
                panel.Children.Add(panelOrden);

                tarjeta.Child = panel;

                PrintersPanel.Children.Add(tarjeta);

                printerEditors[impresora.FullName] = editor;

                // The card keeps only names, so the queue's handle is released here.
                impresora.Dispose();
            }
        }

        private void ActualizarPreview(
            System.Windows.Controls.Image preview,
            string nombreImagen)
        {
            // Cleared first so that a blank name or a missing file leaves the preview empty
            // instead of keeping an earlier picture.
            preview.Source = null;

            if (string.IsNullOrWhiteSpace(nombreImagen))
            {
                return;
            }

            // Image names resolve under Assets\Printers beside the executable.
            string ruta = Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Printers",
                nombreImagen);

            if (!File.Exists(ruta))
            {
                return;
            }

            var bitmap = new BitmapImage();

            // Properties must be set between BeginInit and EndInit to take effect.
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(ruta, UriKind.Absolute);
            bitmap.EndInit();

            preview.Source = bitmap;
        }

		private void MoverTarjeta(Border tarjeta, int direccion)
		{
			int indexActual =
				PrintersPanel.Children.IndexOf(tarjeta);

			int nuevaPosicion =
				indexActual + direccion;

			// Moving the first card up (0 - 1 = -1) or the last card down runs past the ends, so
			// the move is ignored.
			if (nuevaPosicion < 0 ||
				nuevaPosicion >= PrintersPanel.Children.Count)
			{
				return;
			}

			// Removal shifts the later cards up by one. For example, moving index 2 down inserts
			// it at 3, after the card that was at 3, which swaps the two; moving it up inserts it
			// at 1.
			PrintersPanel.Children.RemoveAt(indexActual);

			PrintersPanel.Children.Insert(
				nuevaPosicion,
				tarjeta);

			// Forces an immediate layout pass so the new position shows at once.
			PrintersPanel.UpdateLayout();
		}

        private void Guardar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // First pass: copies each editor into its preference, adding an entry for printers
            // that have none.
            foreach (var editor in printerEditors)
            {
                string systemName = editor.Key;

                bool mostrar =
                    editor.Value.CheckBox.IsChecked == true;

                string nombre =
                    editor.Value.DisplayNameTextBox.Text.Trim();

                var actual = config.Printers.FirstOrDefault(p =>
                    string.Equals(
                        p.SystemName,
                        systemName,
                        StringComparison.OrdinalIgnoreCase));

                if (actual == null)
                {
                    actual = new PrinterPreference
                    {
                        SystemName = systemName
                    };

                    config.Printers.Add(actual);
                }

                actual.Show = mostrar;

                actual.DisplayName =
                    string.IsNullOrWhiteSpace(nombre)
                        ? systemName
                        : nombre;

                actual.Image = editor.Value.SelectedImage;
            }
			
			// Second pass: numbers the cards 1, 2, 3 and so on in on-screen order, so cards shown
			// as X, Y, Z get Order 1, 2 and 3.
			int orden = 1;

			foreach (var control in PrintersPanel.Children
					.OfType<Border>())
			{
				string systemName = control.Tag?.ToString();

				if (string.IsNullOrWhiteSpace(systemName))
				{
					continue;
				}

				var actual =
					config.Printers.FirstOrDefault(p =>
						string.Equals(
							p.SystemName,
							systemName,
							StringComparison.OrdinalIgnoreCase));

				// After the first pass every card has a preference. Preferences for printers that
				// are no longer listed keep their old Order.
				if (actual != null)
				{
					actual.Order = orden;
					orden++;
				}
			}

			// The registry is changed before the file is written, so if Save throws, the startup
			// setting has already changed and the window stays open.
			if (StartupCheckBox.IsChecked == true)
			{
				StartupService.Enable();
			}
			else
			{
				StartupService.Disable();
			}

            ConfigService.Save(config);

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Holds one card's controls and the chosen image name; the null! values are replaced when
        /// CargarImpresoras builds the editor.
        /// </summary>
        private class PrinterEditor
        {
            public CheckBox CheckBox { get; set; } = null!;
            public TextBox DisplayNameTextBox { get; set; } = null!;
            public string SelectedImage { get; set; } = "";
        }

        private void Cancelar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Nothing is written here: config changes only in Guardar_Click, and card moves touch
            // only the panel.
            DialogResult = false;
            Close();
        }
    }
}
