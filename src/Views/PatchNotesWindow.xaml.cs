/*
 * Shows patch notes from PatchNotesService in a window and opens the patch notes page in the
 * default browser. Notes load when the window loads and on each reload click. The result fills
 * LatestText and NotesList, and load errors appear in StatusText instead of being thrown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ScumDBTool.Services;

namespace ScumDBTool.Views
{
    public partial class PatchNotesWindow : Window
    {
        private const string PatchnotesPageUrl = "https://patchnotes.example/patchnotes.php";

        private readonly PatchNotesService _svc = new();

        public PatchNotesWindow()
        {
            InitializeComponent();
            Loaded += async (_, __) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                StatusText.Text = "Lade Patchnotes…";
                // Clearing the list first means a failed reload leaves it empty rather than
                // showing the previous notes.
                NotesList.ItemsSource = null;

                var data = await _svc.LoadAsync();
                LatestText.Text = $"Latest: {data.latest}";

                StatusText.Text = "";

                // neueste zuerst (anhand date, falls parsebar)
                var ordered = data.notes
                    .OrderByDescending(n => DateTime.TryParse(n.date, out var d) ? d : DateTime.MinValue)
                    .ToList();

                // Unparseable dates count as DateTime.MinValue, so those notes go last and keep
                // their service order, since the LINQ sort is stable.
                NotesList.ItemsSource = ordered;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Fehler beim Laden: " + ex.Message;
            }
        }

        private async void Reload_Click(object sender, RoutedEventArgs e)
            => await LoadAsync();

        private void OpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute = true hands the URL to the shell's default handler instead of
            // trying to run it as an executable.
            try
            {
                // öffnet im Standardbrowser
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PatchnotesPageUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                StatusText.Text = "Konnte Browser nicht öffnen: " + ex.Message;
            }
        }
    }
}
