using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ScumDBTool.Models;

namespace ScumDBTool.Views
{
    public partial class VehiclesMapView : Page
    {
        private readonly List<VehicleRow> _vehicles;

        public VehiclesMapView(List<VehicleRow> vehicles)
        {
            InitializeComponent();
            _vehicles = vehicles ?? new List<VehicleRow>();

            var withPos = _vehicles.Count(v => v.X.HasValue && v.Y.HasValue);
            HeaderText.Text = $"Fahrzeuge: {_vehicles.Count} · mit Position: {withPos}";
        }

        private void MapImage_Loaded(object sender, RoutedEventArgs e)
        {
            // Cleared first so that a second image load does not add the markers twice.
            MarkersLayer.Children.Clear();
            if (MapImage.Source is not BitmapSource src) return;

            MarkersLayer.Width = src.PixelWidth;
            MarkersLayer.Height = src.PixelHeight;

            foreach (var v in _vehicles.Where(v => v.X.HasValue && v.Y.HasValue))
            {
                // Gleiche Welt->Pixel-Umrechnung wie die Kisten-Karte
                var (sx, sy) = ChestMapWindow.WorldToPixel(v.X!.Value, v.Y!.Value, src.PixelWidth, src.PixelHeight);
                var owner = string.IsNullOrWhiteSpace(v.OwnerName) ? "kein Owner" : v.OwnerName;
                var marker = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = Brushes.DeepSkyBlue,
                    Stroke = Brushes.Black,
                    ToolTip = $"{v.VehicleName}\nEntity: {v.VehicleEntityId}\nOwner: {owner}\nLetzter Zugriff: {v.LastAccess}"
                };
                Canvas.SetLeft(marker, sx - marker.Width / 2);
                Canvas.SetTop(marker, sy - marker.Height / 2);
                MarkersLayer.Children.Add(marker);
            }
        }
    }
}
