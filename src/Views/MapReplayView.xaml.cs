/*
 * Loads every cached log event, sorts it oldest first, and lets a time slider reveal all events up
 * to the chosen moment as markers on the map image. The slider range runs over the ticks of the
 * first and last event, so a slider value converts straight back to a DateTime. Reload runs on
 * construction and on the reload button. Each slider change clears the marker layer and redraws it
 * from scratch, so markers never pile up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScumDBTool.Models;
using ScumDBTool.Services;

namespace ScumDBTool.Views
{
    /// <summary>
    /// Spielt die Ereignisse der gecachten Logs zeitlich auf der Karte ab.
    /// </summary>
    public partial class MapReplayView : Page
    {
        private List<LogEvent> _events = new();

        public MapReplayView()
        {
            InitializeComponent();
            Reload();
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void Reload()
        {
            // LoadAllEvents liefert neueste zuerst; abgespielt wird von alt nach neu.
            _events = new LogEventService().LoadAllEvents()
                .OrderBy(ev => ev.Timestamp)
                .ToList();

            MarkersLayer.Children.Clear();
            // With no events the slider stays disabled and keeps its old range.
            TimeSlider.IsEnabled = _events.Count > 0;
            if (_events.Count == 0)
            {
                StatusText.Text = "Keine Ereignisse gefunden. Bitte zuerst „DB laden“ ausführen, damit die Logs im Cache liegen.";
                return;
            }

            TimeSlider.Minimum = _events[0].Timestamp.Ticks;
            TimeSlider.Maximum = _events[^1].Timestamp.Ticks;
            // Value is already at Minimum after Reload, or coerced to it, so ValueChanged may not
            // fire. The markers are therefore drawn explicitly.
            TimeSlider.Value = TimeSlider.Minimum;
            RenderMarkers();
        }

        private void TimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // With no events there is nothing to draw, and the hint text from Reload stays
            // visible.
            if (_events.Count > 0) RenderMarkers();
        }

        private void RenderMarkers()
        {
            MarkersLayer.Children.Clear();
            // Markers are positioned in image pixels, so nothing is drawn until the map bitmap is
            // available.
            if (MapImage.Source is not BitmapSource src) return;

            MarkersLayer.Width = src.PixelWidth;
            MarkersLayer.Height = src.PixelHeight;

            // Slider values are ticks, so this cast turns the slider position back into the cutoff
            // time.
            var until = new DateTime((long)TimeSlider.Value);
            var shown = 0;
            // Events are sorted oldest first, so the loop stops at the first one after the slider.
            foreach (var ev in _events.TakeWhile(ev => ev.Timestamp <= until))
            {
                // Events without a position are passed over. They stay in the total, so "shown of
                // total" also reveals how many have no coordinates.
                if (ev.X == null || ev.Y == null) continue;

                ChestMapWindow.AddMarker(MarkersLayer, src, ev.X.Value, ev.Y.Value, 8, Brushes.OrangeRed,
                    $"{ev.Timestamp:dd.MM.yyyy HH:mm:ss}\n{ev.Title}\n{ev.Details}");
                shown++;
            }

            StatusText.Text = $"Stand: {until:dd.MM.yyyy HH:mm:ss} · Ereignisse angezeigt: {shown} von {_events.Count}";
        }
    }
}
