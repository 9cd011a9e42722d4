/*
 * The main shell window, which is also its own binding source. Its properties raise
 * PropertyChanged so the status text, progress bar and busy overlay in the XAML refresh. Menu
 * handlers navigate MainFrame to pages, and the vehicle handlers first read the vehicle list over
 * a read-only connection. The database download runs through FtpDbDownloadService, with progress
 * and status flowing back through Progress callbacks. An update check runs once the window has
 * loaded and reveals a badge that opens the download link.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ScumDBTool.Models;
using ScumDBTool.Services;
using ScumDBTool.Views;

namespace ScumDBTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private const string LatestUrl = "https://sdbt-updates.example/sdbt/latest.json";

        /// <summary>
        /// Each download click cancels the previous source and replaces it. Nothing else in this
        /// class cancels it.
        /// </summary>
        private CancellationTokenSource _cts;
        private double _dbDownloadProgress;
        private bool _isBusy;
        /// <summary>
        /// Set only when a newer version with a non-blank link is found; until then
        /// UpdateBadge_Click does nothing.
        /// </summary>
        private string _updateDownloadUrl;

        /// <summary>
        /// Holds defaults only until the constructor's ReloadSettings call, and it is replaced
        /// again before every download.
        /// </summary>
        private AppSettings _settings = new AppSettings();
        private readonly FtpDbDownloadService _downloader = new FtpDbDownloadService();
        private string _dbStatusText = "DB: noch nicht geladen";
        private string _busyTitle = "Bitte warten…";
        private string _busyText = "";

        /// <summary>
        /// This setter and the ones below raise PropertyChanged on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public string DbStatusText
        {
            get => _dbStatusText;
            set
            {
                _dbStatusText = value;
                OnPropertyChanged(nameof(DbStatusText));
            }
        }

        public double DbDownloadProgress
        {
            get => _dbDownloadProgress;
            set
            {
                _dbDownloadProgress = value;
                OnPropertyChanged(nameof(DbDownloadProgress));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public string BusyTitle
        {
            get => _busyTitle;
            set
            {
                _busyTitle = value;
                OnPropertyChanged(nameof(BusyTitle));
            }
        }

        public string BusyText
        {
            get => _busyText;
            set
            {
                _busyText = value;
                OnPropertyChanged(nameof(BusyText));
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // Makes the XAML bindings to DbStatusText, DbDownloadProgress, IsBusy and the busy
            // texts resolve against this window.
            DataContext = this;
            ReloadSettings();

            VersionLabel.Text = "Version " + GetAppVersion();

            var downloadedAt = DbInfoService.LoadDownloadedAt();
            // With no stored download time the status stays "not loaded"; otherwise it shows the
            // time as day.month.year hour:minute.
            DbStatusText = !downloadedAt.HasValue ? "DB: noch nicht geladen" : $"DB Stand: {downloadedAt:dd.MM.yyyy HH:mm}";

            MainFrame.Navigate(new HomeView());

            // The check starts after Loaded so UpdateBadge exists and window creation is not
            // delayed; CheckForUpdatesAsync catches its own errors.
            Loaded += async (_, __) =>
            {
                await CheckForUpdatesAsync();
            };

            UpdateService.GetCurrentVersion();
        }

        private static string GetAppVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Build metadata after '+' is dropped, so "1.4.2+abc123" becomes "1.4.2"; without an
            // informational version it falls back to the assembly version, then "0.0.0".
            if (!string.IsNullOrWhiteSpace(info))
                return info.Split('+')[0].Trim();

            return assembly.GetName().Version?.ToString() ?? "0.0.0";
        }

        private void Players_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new PlayersView());
        }

        private void Vehicles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var db = new ScumDbService();
                // The connection is needed only while the list is read; it is disposed after the
                // view has been given the finished list.
                using (var connection = db.OpenConnectionReadOnly())
                {
                    var vehicleService = new ScumVehicleService();
                    var vehicles = vehicleService.ListAllVehicles(connection, false, "");
                    MainFrame.Navigate(new VehiclesMapView(vehicles));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fehler");
            }
        }

        private void MapReplay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors thrown while building the replay view are shown instead of escaping to
                // the global handler.
                MainFrame.Navigate(new MapReplayView());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Patchnotes_Click(object sender, RoutedEventArgs e)
        {
            // Modal and owned by this window, so it stays on top and blocks the main window until
            // closed.
            new PatchNotesWindow { Owner = this }.ShowDialog();
        }

        private void NavPlayersList_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new PlayersListView());
        }

        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var updateService = new UpdateService();
                var latest = await updateService.GetLatestAsync(LatestUrl);
                // A missing response, a version that is not newer, or a blank link each leave the
                // badge hidden.
                if (latest == null)
                    return;

                if (!UpdateService.IsNewer(latest.version))
                    return;

                if (string.IsNullOrWhiteSpace(latest.downloadUrl))
                    return;

                _updateDownloadUrl = latest.downloadUrl;
                UpdateBadge.Visibility = Visibility.Visible;

                // A null version shows as "v?" in the tooltip.
                string version = latest.version ?? "?";
                // The tooltip text changes only when the XAML set a ToolTip object; a plain string
                // tooltip is left as is.
                if (UpdateBadge.ToolTip is ToolTip tip)
                    tip.Content = "Neue Version gefunden: v" + version + "\nKlicken zum Download";
            }
            catch
            {
            }
        }

        private void UpdateBadge_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_updateDownloadUrl))
                return;

            try
            {
                // UseShellExecute hands the link to the system's default handler; any failure to
                // open it is ignored.
                Process.Start(new ProcessStartInfo(_updateDownloadUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void VehicleDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var db = new ScumDbService();
                using (var connection = db.OpenConnectionReadOnly())
                {
                    var vehicleService = new ScumVehicleService();
                    var vehicles = vehicleService.ListAllVehicles(connection, false, "");
                    MainFrame.Navigate(new VehiclesDetailListView(vehicles));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fehler");
            }
        }

        private void Violations_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var db = new ScumDbService();
                // Opening and disposing a connection here only checks that the database can be
                // opened; if that fails, the error is shown and no navigation happens.
                using (db.OpenConnectionReadOnly())
                {
                    MainFrame.Navigate(new ViolationsView());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fehler");
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new SettingsView());
        }

        private async void DownloadDb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reloading picks up changes made in SettingsView since the last load.
                ReloadSettings();

                // Any running download is cancelled before a new token source is created for this
                // one.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();

                DbDownloadProgress = 0d;
                DbStatusText = "DB Download läuft…";
                SetBusy(true, "Daten werden geladen…", "Verbinde zum FTP…");

                // These Progress objects are created on the UI thread, so their callbacks run
                // there and can set the bound properties directly.
                var progress = new Progress<double>(p => DbDownloadProgress = p);
                var status = new Progress<string>(s => BusyText = s);

                await _downloader.DownloadLatestAsync(_settings, progress, status, _cts.Token);

                var downloadedAt = DbInfoService.LoadDownloadedAt();
                // "DB geladen" is the fallback when the download left no timestamp to read.
                DbStatusText = !downloadedAt.HasValue ? "DB geladen" : $"DB Stand: {downloadedAt:dd.MM.yyyy HH:mm}";
                SetBusy(false);
            }
            catch (OperationCanceledException)
            {
                SetBusy(false);
                DbStatusText = "DB Download abgebrochen";
            }
            catch (Exception ex)
            {
                SetBusy(false);
                DbStatusText = "DB Download FEHLER";
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Calling SetBusy(false) also resets the title and text to their defaults, so old messages
        /// do not reappear on the next run.
        /// </summary>
        private void SetBusy(bool on, string title = "Bitte warten…", string text = "")
        {
            IsBusy = on;
            BusyTitle = title;
            BusyText = text;
        }

        private void Donate_Click(object sender, RoutedEventArgs e)
        {
            // Opens the donation page in the default browser through the shell.
            Process.Start(new ProcessStartInfo("https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID") { UseShellExecute = true });
        }

        private void ReloadSettings()
        {
            // The file is read again on each call, and the result replaces the current field
            // value.
            _settings = SettingsService.LoadOrCreate();
        }

        private void AdminRights_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new AdminRightsView());
        }

        private void ElevatedUser_Click(object sender, RoutedEventArgs e)
        {
            // The page receives whatever instance _settings holds at the moment of the click.
            MainFrame.Navigate(new ElevatedUserView(_settings));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each caller here passes nameof explicitly, so the CallerMemberName default is not used.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
