using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using ScumDBTool.Models;

namespace ScumDBTool.Views
{
    public partial class ChestMapWindow : Window
    {
        private readonly List<ChestLocation> _chests;

        // Game world bounds (Z-Up, Krater oben, +X nach Norden):
        private const double WorldMinX = -870000;
        private const double WorldMaxX = 590000;
        private const double WorldMinY = -870000;
        private const double WorldMaxY = 590000;

        // ==== Pan-State ====
        private bool _panning;
        private Point _panStart;
        private double _hStart;
        private double _vStart;

        
        // ==== Zoom-Parameter ====
        private const double ZoomMin = 0.25;   // mindestens 0,25×
        private const double ZoomMax = 3.0;    // höchstens 3×
        private const double ZoomStep = 1.15; // Mausrad-Faktor

        // Marker-Größen
        private const double MarkerScreenBase = 12.0;   // Marker bei 100% Ansicht
        private const double MarkerScreenMin = 8.0;    // max klein
        private const double MarkerScreenMax = 22.0;   // max groß

        // Popup
        private ChestLocation _popupChest;



        /// <summary>
        /// A null list is treated as empty, and the map then shows no markers.
        /// </summary>
        public ChestMapWindow(List<ChestLocation> chests)
        {
            InitializeComponent();
            _chests = chests ?? new List<ChestLocation>();

            // Registered with handledEventsToo so these still run when a child of the ScrollViewer
            // has already marked the event handled.
            MapScroll.AddHandler(UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(MapScroll_PreviewMouseWheel), true);
            MapScroll.AddHandler(UIElement.PreviewMouseDownEvent,
                new MouseButtonEventHandler(MapScroll_PreviewMouseDown), true);
            MapScroll.AddHandler(UIElement.PreviewMouseUpEvent,
                new MouseButtonEventHandler(MapScroll_PreviewMouseUp), true);
            MapScroll.AddHandler(UIElement.PreviewMouseMoveEvent,
                new MouseEventHandler(MapScroll_PreviewMouseMove), true);

            // Copy-Button: kopiert Teleport-Befehl ins Clipboard (Klick schließt Popup nicht)
            PopCopyBtn.Click += (_, __) =>
            {
                // After the popup closes, _popupChest is null, so the button does nothing.
                if (_popupChest == null) return;
                // The ":0" format rounds each coordinate to a whole number, so 1234.6 becomes
                // 1235. If the clipboard cannot be set, the error is ignored and the popup stays
                // open.
                var cmd = $"#teleport {_popupChest.X:0} {_popupChest.Y:0} {_popupChest.Z:0}";
                try { System.Windows.Clipboard.SetText(cmd); } catch { /* noop */ }
            };

            // Globales Schließen:
            //  - ESC:   schließt wenn Popup offen
            //  - Linksklick außerhalb: schließt wenn Popup offen, eigener Marker-Klick überschreibt
            this.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (!ChestPopup.IsOpen) return;

                // Wenn ein Klick direkt auf das Popup-Children (oder Popup-Content) ging, sofort zurück
                if (IsClickInsidePopup(e)) return;

                // Wenn ein Klick auf einem Marker ging, wird das OpenChestPopup() eh über unsere Click-Handler ausgeführt
                if (IsClickOnMarker(e))
                    return;

                CloseChestPopup();
            };

            this.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape && ChestPopup.IsOpen)
                {
                    CloseChestPopup();
                    e.Handled = true;
                }
            };
        }

        private void MapImage_Loaded(object sender, RoutedEventArgs e)
        {
            RenderMarkers();
        }
        private void RenderMarkers()
        {
            // Cleared first so that a second image load does not add the markers twice.
            MarkersLayer.Children.Clear();

            var src = MapImage.Source as BitmapSource;
            // Without a bitmap source there is no pixel size, so no markers are drawn.
            if (src == null) return;

            var pixW = src.PixelWidth;
            var pixH = src.PixelHeight;
            // Sizing the layer to the image's pixels lets canvas coordinates equal image pixel
            // coordinates.
            MarkersLayer.Width = pixW;
            MarkersLayer.Height = pixH;

            foreach (var c in _chests)
            {
                var (sx, sy) = WorldToPixel(c.X, c.Y, pixW, pixH);

                var ellipse = new Ellipse
                {
                    Fill = Brushes.OrangeRed,
                    Stroke = Brushes.Black,
                    Cursor = Cursors.Hand
                };
                ellipse.Width = MarkerScreenBase;
                ellipse.Height = MarkerScreenBase;
                ellipse.StrokeThickness = 1.0;

                // Ursprungs-Position im Image-Space merken für spätere Neupositionierung
                ellipse.Tag = new Point(sx, sy);

                ellipse.MouseLeftButtonDown += (_, e) =>
                {
                    // Klick-Event hier handeln; verhindert das generische Close
                    e.Handled = true;
                    OpenChestPopup(c);
                };

                var ownerLabel = !string.IsNullOrWhiteSpace(c.OwnerName) ? $"{c.OwnerName} (UPID {c.OwnerUpid})" : $"UPID {c.OwnerUpid}";
                // Legt ein kleines ToolTip passend zum dunklen Dark-Theme an
                var tt = new ToolTip { Content = $"{(string.IsNullOrWhiteSpace(c.ChestName) ? "Chest" : c.ChestName)}\nOwner: {ownerLabel}" };
                tt.Style = (Style)FindResource("DarkToolTip");
                ellipse.ToolTip = tt;


                Canvas.SetLeft(ellipse, sx - ellipse.Width / 2);
                Canvas.SetTop(ellipse, sy - ellipse.Height / 2);
                MarkersLayer.Children.Add(ellipse);
            }

            // Falls schon zoomed, jetzt an alten Skalierung anpassen
            UpdateMarkerSizes();
        }
        /// <summary>
        /// Both axes are inverted: larger world X or Y moves the marker left or up. For x = 590000,
        /// u = 0 (the left edge). For x = -140000, u = 730000 / 1460000 = 0.5 (the middle).
        /// Coordinates outside the bounds land outside the image.
        /// </summary>
        internal static (double sx, double sy) WorldToPixel(double x, double y, double mapW, double mapH)
        {
            var u = (WorldMaxX - x) / (WorldMaxX - WorldMinX);
            var v = (WorldMaxY - y) / (WorldMaxY - WorldMinY);
            return (u * mapW, v * mapH);
        }

        /// <summary>
        /// Places a round marker for a world position on a layer sized to the map's pixels; used by
        /// the vehicle map and the map replay.
        /// </summary>
        internal static void AddMarker(Canvas layer, BitmapSource map, double x, double y, double size, Brush fill, string toolTip)
        {
            var (sx, sy) = WorldToPixel(x, y, map.PixelWidth, map.PixelHeight);
            var marker = new Ellipse { Width = size, Height = size, Fill = fill, Stroke = Brushes.Black, ToolTip = toolTip };
            Canvas.SetLeft(marker, sx - size / 2);
            Canvas.SetTop(marker, sy - size / 2);
            layer.Children.Add(marker);
        }

        private void OpenChestPopup(ChestLocation c)
        {
            _popupChest = c;
            PopTitle.Text = string.IsNullOrWhiteSpace(c.ChestName) ? "Chest" : c.ChestName;

            var owner = !string.IsNullOrWhiteSpace(c.OwnerName) ? $"{c.OwnerName} (UPID {c.OwnerUpid})" : $"UPID {c.OwnerUpid}";
            // An element owner is shown only when one is set (> 0) and it differs from the base
            // owner.
            var ele = (c.ElementOwnerUpid > 0 && c.ElementOwnerUpid != c.OwnerUpid)
                ? $"\nElement-Owner: {c.ElementOwnerName} (UPID {c.ElementOwnerUpid})"
                : "";

            PopInfo.Text = $"Base: {c.BaseId}\n" +
                           $"Base-Owner: {owner}{ele}\n{c.Asset}\n" +
                           $"X={c.X:0}  Y={c.Y:0}  Z={c.Z:0}";

            ChestPopup.IsOpen = true;
        }

        private void CloseChestPopup()
        {
            ChestPopup.IsOpen = false;
            _popupChest = null;
        }

        private void UpdateMarkerSizes()
        {
            // Skalierung nur von der obersten MapContent.ScaleTransform (deckt sich mit Image)
            var scale = MapScale.ScaleX;
            // Guards the division below against zero.
            if (scale <= 0.0001) scale = 0.0001;

            // Gewünschter Bildschirm-Durchmesser der Marker:
            // bei zoom=1 -> MarkerScreenBase, bei größerem Zoom leicht wachsen.
            double screenDia = MarkerScreenBase + (scale - 1.0) * 4.0;
            // The result is clamped to 8..22. At scale 3: 12 + 8 = 20. At scale 0.25: 12 − 3 = 9.
            screenDia = Math.Max(MarkerScreenMin, Math.Min(MarkerScreenMax, screenDia));

            // Zurückgerechnet auf den unskalierten Space der Canvas:
            double childSize = screenDia / scale;

            // Strich dünner wenn reingezoomt
            double stroke = 1.0 / scale;
            // The stroke also lives in the scaled space. At scale 3 the clamped 0.7 shows as about
            // 2.1 screen pixels.
            if (stroke < 0.7) stroke = 0.7;
            if (stroke > 1.4) stroke = 1.4;

            // Positionen der Marker müssen im unskalierten Space bleiben - also ihre Tag-Punkte benutzen.
            foreach (var el in MarkersLayer.Children.OfType<Ellipse>())
            {
                el.Width = childSize;
                el.Height = childSize;
                el.StrokeThickness = stroke;

                // Neue Position anhand der ursprünglichen Bildpunkte berechnen:
                if (el.Tag is Point origin)
                {
                    Canvas.SetLeft(el, origin.X - el.Width / 2);
                    Canvas.SetTop(el, origin.Y - el.Height / 2);
                }
            }
        }

        private void MapScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zoom nur mit gedrückter Ctrl-Taste — sonst normales Scroll-Verhalten
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
                return;

            e.Handled = true;

            var old = MapScale.ScaleX;
            double next = e.Delta > 0 ? old * ZoomStep : old / ZoomStep;
            next = Math.Max(ZoomMin, Math.Min(ZoomMax, next));
            // At ZoomMin or ZoomMax the clamp leaves the scale unchanged, so nothing happens.
            if (Math.Abs(next - old) < 0.0001) return;

            // Bildschirmposition in Scrollviewer-Koordinaten
            var mouse = e.GetPosition(MapScroll);
            double offH = MapScroll.HorizontalOffset;
            double offV = MapScroll.VerticalOffset;

            // Welcher "Weltpunkt" liegt unter der Maus? (vor der Skalierung)
            double worldX = (mouse.X + offH) / old;
            double worldY = (mouse.Y + offV) / old;

            // Anwenden
            MapScale.ScaleX = next;
            MapScale.ScaleY = next;
            // Forces layout so that the scroll extent already reflects the new scale before the
            // offsets are set.
            MapScroll.UpdateLayout();

            // Danach denselben Weltpunkt so verschieben, dass er unter der Maus bleibt
            double newOffH = worldX * next - mouse.X;
            double newOffV = worldY * next - mouse.Y;

            MapScroll.ScrollToHorizontalOffset(newOffH);
            MapScroll.ScrollToVerticalOffset(newOffV);

            UpdateMarkerSizes();
        }

        private void MapScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Pan nur mit gedrückter mittlerer oder rechter Maustaste
            if (e.ChangedButton != MouseButton.Middle && e.ChangedButton != MouseButton.Right) return;

            _panning = true;
            _panStart = e.GetPosition(MapScroll);
            _hStart = MapScroll.HorizontalOffset;
            _vStart = MapScroll.VerticalOffset;
            // Mouse capture keeps move and up events arriving while the cursor is outside the
            // viewer.
            MapScroll.CaptureMouse();
            e.Handled = true;
        }

        private void MapScroll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_panning) return;
            // Releasing a button other than the panning ones does not end the pan.
            if (e.ChangedButton != MouseButton.Middle && e.ChangedButton != MouseButton.Right) return;

            _panning = false;
            MapScroll.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void MapScroll_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_panning) return;

            var p = e.GetPosition(MapScroll);
            double dx = p.X - _panStart.X;
            double dy = p.Y - _panStart.Y;

            // The offset is computed from the start values rather than step by step, so repeated
            // moves do not accumulate drift.
            MapScroll.ScrollToHorizontalOffset(_hStart - dx);
            MapScroll.ScrollToVerticalOffset(_vStart - dy);
            e.Handled = true;
        }

        private void MapScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Beim Ändern der Viewport-Größe neu berechnen (z. B. erstes Rendern)
            MapScroll.InvalidateScrollInfo();
        }
        private bool IsClickInsidePopup(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Liegt der Klick komplett innerhalb des ChestPopup-Child?
            var src = e.OriginalSource as DependencyObject;
            if (src == null) return false;
            var child = ChestPopup.Child;
            if (child == null) return false;
            // Walks up from the click source; the click counts as inside only if the walk reaches
            // the popup's Child.
            return IsDescendantOf(src, child);
        }

        private bool IsClickOnMarker(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Erkenne, ob der Klick auf einer Marker-Ellipse liegt (statt auf Hintergrund)
            var src = e.OriginalSource as DependencyObject;
            while (src != null)
            {
                // Any Ellipse in the visual parent chain counts as a marker.
                if (src is Ellipse) return true;
                src = VisualTreeHelper.GetParent(src);
            }
            return false;
        }

        private static bool IsDescendantOf(DependencyObject child, DependencyObject parent)
        {
            var cur = child;
            while (cur != null)
            {
                if (ReferenceEquals(cur, parent)) return true;
                cur = VisualTreeHelper.GetParent(cur);
            }
            return false;
        }
    }
}
