/*
 * Shows the vehicles it is handed as markers on the map image, under a header that counts all
 * vehicles and those with a position. Markers are placed only once the image has loaded, because
 * placement needs the bitmap's pixel size. Vehicles missing X or Y are counted in the total but
 * never drawn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScumDBTool.Models;

namespace ScumDBTool.Views
{
    public partial class VehiclesMapView : Page
    {
        private readonly List<VehicleRow> _vehicles;

        public VehiclesMapView(List<VehicleRow> vehicles)
        {
            InitializeComponent();
            // A null list becomes an empty one, so the counts and the marker loop need no null
            // checks.
            _vehicles = vehicles ?? new List<VehicleRow>();

            var withPos = _vehicles.Count(v => v.X.HasValue && v.Y.HasValue);
            HeaderText.Text = $"Fahrzeuge: {_vehicles.Count} · mit Position: {withPos}";
        }

        private void MapImage_Loaded(object sender, RoutedEventArgs e)
        {
            MarkersLayer.Children.Clear();
            // Without a loaded bitmap there is no pixel size to scale against, so the layer stays
            // empty.
            if (MapImage.Source is not BitmapSource src) return;

            MarkersLayer.Width = src.PixelWidth;
            MarkersLayer.Height = src.PixelHeight;

            foreach (var v in _vehicles.Where(v => v.X.HasValue && v.Y.HasValue))
            {
                // Gleiche Welt->Pixel-Umrechnung wie die Kisten-Karte
                var owner = string.IsNullOrWhiteSpace(v.OwnerName) ? "kein Owner" : v.OwnerName;
                ChestMapWindow.AddMarker(MarkersLayer, src, v.X!.Value, v.Y!.Value, 10, Brushes.DeepSkyBlue,
                    $"{v.VehicleName}\nEntity: {v.VehicleEntityId}\nOwner: {owner}\nLetzter Zugriff: {v.LastAccess}");
            }
        }
    }
}
