/*
 * Loads the stored AppSettings into a WPF settings page and writes them back through two
 * independent save paths: connection settings via Save_Click and violation rules via
 * SaveRules_Click. Both paths start from _settings, the last loaded or saved state. Save_Click
 * builds a new object but carries the rules over from it. SaveRules_Click changes
 * _settings.ViolationRules in place and saves the whole object. Optional rules use -1 as their off
 * value, and the ApplyStar, OnStar and ReadStar helpers translate between that value and a
 * checkbox with enabled or disabled number boxes. TestDownload_Click saves the connection settings
 * first, then downloads through FtpDbDownloadService and reports progress on the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ScumDBTool.Models;
using ScumDBTool.Services;
using ScumDBTool.Views;
using System.Collections.ObjectModel;

namespace ScumDBTool.Views
{
    public partial class SettingsView : Page
    {
        /// <summary>
        /// Belongs to the most recent test download; each new click cancels the previous source
        /// before replacing it, so only the latest download keeps a live token.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Guards the lambda subscriptions at the end of LoadRulesToUi, so a repeated call does not
        /// attach the Checked/Unchecked handlers a second time and run each one twice per click.
        /// </summary>
        private bool _rulesEventsWired;
        // Background-Tabellenfelder
        private ObservableCollection<SquadTierLimit> _vehicleTierItems = new();
        /// <summary>
        /// The vehicle and wardrobe tier grids edit these collections, which are built from the
        /// settings in LoadRulesToUi; their rows reach ViolationRules only when SaveRules_Click
        /// copies them back.
        /// </summary>
        private ObservableCollection<SquadTierLimit> _wardrobeTierItems = new();
        /// <summary>
        /// Last loaded or saved settings. Save_Click replaces this object, while LoadRulesToUi,
        /// LanguageCombo_SelectionChanged and SaveRules_Click change it in place and save it.
        /// </summary>
        private AppSettings _settings = new AppSettings();

        // UI-Status: true, solange die Settings in die UI geladen werden
        private bool _loadingUi;

        // Services
        private readonly FtpDbDownloadService _downloader = new FtpDbDownloadService();
        /// <summary>
        /// Filled by LoadLanguages from the file names in the lang folder; DataContext = this lets
        /// the XAML bindings reach it.
        /// </summary>
        public ObservableCollection<LanguageItem> Languages { get; } =
    new ObservableCollection<LanguageItem>();
        // Items
        private ObservableCollection<VehiclePerPersonLimit> _vehiclePerPersonItems = new();
        /// <summary>
        /// The first entry is always an empty string meaning no zone, followed by zone names from
        /// the database when LoadZoneNamesSafe succeeds.
        /// </summary>
        private readonly ObservableCollection<string> _zoneNames = new();
        public ObservableCollection<string> ZoneNames => _zoneNames;

        // Liste der Fahrzeug-Typen
        private static readonly string[] VehicleClassList =
    {
        "Vehicle:BPC_Cruiser",
        "Vehicle:BPC_Barba",
        "Vehicle:BPC_MountainBike",
        "Vehicle:BPC_Dirtbike",
        "Vehicle:BPC_WolfsWagen",
        "Vehicle:BPC_Rager",
        "Vehicle:BPC_Laika",
        "Vehicle:BPC_SidecarBike",
        "Vehicle:BPC_Tractor",
        "Vehicle:BPC_Dinghy",
        "Vehicle:BPC_Kinglet_Duster",
        "Vehicle:BPC_Kinglet_Mariner",
        "Vehicle:BP_WheelBarrow_Improvised",
        "Vehicle:BPC_RIS",
        "Vehicle:BPC_CityBike",
        "Vehicle:BPC_BigRaft",
        "Vehicle:BP_WheelBarrow_Metal",
    };

        /// <summary>
        /// Settings are loaded only after InitializeComponent, because LoadSettingsToUi writes into
        /// named controls that exist only once the XAML has been built.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
            // Makes Languages and ZoneNames reachable for bindings declared in the XAML.
            DataContext = this;   // optional
            LoadSettingsToUi();
        }
        /// <summary>
        /// Reads settings from disk through LoadOrCreate, then fills the language, connection, rule
        /// and protocol controls. _loadingUi stays true for the whole run, so the selection change
        /// caused by setting LanguageCombo does not switch the language or save.
        /// </summary>
        private void LoadSettingsToUi()
        {
            // Must be set before LanguageCombo.SelectedValue is assigned below, because
            // LanguageCombo_SelectionChanged checks this flag.
            _loadingUi = true;

            // Replaces any previous _settings object, so the rule loading below works on the
            // freshly read state.
            _settings = SettingsService.LoadOrCreate();

            // --- Sprachliste laden ---
            LoadLanguages();

            // --- Aktuelle Sprache selektieren ---
            var current = string.IsNullOrWhiteSpace(_settings.Language)
                ? "de"
                : _settings.Language.Trim().ToLowerInvariant();

            // The stored code is trimmed and lowercased to match the codes from LoadLanguages,
            // which lowercases file names; for example, " EN" selects the "en" entry, and an empty
            // value falls back to "de".
            LanguageCombo.SelectedValue = current;

            // A stored value of 0 or below is displayed as 10. Save_Click accepts 0, so a saved 0
            // reappears as 10 on the next load.
            LogsKeepPerTypeBox.Text = (_settings.LogsKeepPerType <= 0 ? 10 : _settings.LogsKeepPerType).ToString(CultureInfo.InvariantCulture);

            HostBox.Text = _settings.FtpHost ?? "";
            UserBox.Text = _settings.FtpUser ?? "";
            PortBox.Text = _settings.FtpPort.ToString(CultureInfo.InvariantCulture);
            // The password goes into both the masked box and the plain box, so ShowPassCheck shows
            // the same value whichever box is visible.
            PassBox.Password = _settings.FtpPassword ?? "";
            PassTextBox.Text = _settings.FtpPassword ?? "";
            RemotePathBox.Text = _settings.RemoteDbPath ?? "";
            RemoteIniPathBox.Text = _settings.RemoteServerSettingsPath ?? "";

            // Regeln (ServerSettings.ini Kontingente)
            LoadRulesToUi();

            // Shows the settings file path so the user can see where LoadOrCreate read from.
            StatusText.Text = $"Settings geladen ({AppPaths.SettingsFile})";
            Progress.Value = 0;

            // Runs after PortBox has been filled, because it may rewrite the port text depending
            // on the protocol.
            ApplyProtocolToUi(_settings);

            _loadingUi = false;
        }

        /// <summary>
        /// Sets the switch, the localized badge and hint, and swaps between the default ports. For
        /// example, with Sftp and a port of 21 the box becomes 22, a custom port such as 2222
        /// stays, and non-numeric text is left untouched.
        /// </summary>
        private void ApplyProtocolToUi(AppSettings s)
        {
            // Prüfen ob gerade FTP oder SFTP ausgewählt ist
            var isSftp = s.Protocol == TransferProtocol.Sftp;

            // Switch-State setzen (ToggleButton)
            SftpSwitch.IsChecked = isSftp;

            // Badge + Hint aktualisieren
            ProtocolBadge.Text = isSftp
                ? LocalizationService.Instance["settings.protocol.sftp"]
                : LocalizationService.Instance["settings.protocol.ftp"];

            // The localized strings come from LocalizationService keys, so they follow the
            // language chosen in LanguageCombo.
            ProtocolHintText.Text = isSftp
                ? LocalizationService.Instance["settings.protocol.sftpHint"]
                : LocalizationService.Instance["settings.protocol.ftpHint"];

            // Port-Feld nur umstellen wenn noch Standardwert eingetragen ist
            // (damit deine manuell eingestellten Ports nicht überschrieben werden)
            if (int.TryParse(PortBox.Text.Trim(), out var currentPort))
            {
                // Only the two default ports are swapped, so a port the user typed by hand
                // survives a protocol change.
                if (!isSftp && currentPort == 22) PortBox.Text = "21";
                if (isSftp && currentPort == 21) PortBox.Text = "22";
            }
        }

        /// <summary>
        /// Applies the same default-port swap as ApplyProtocolToUi, but with fixed labels instead
        /// of localized keys; the comparison is on trimmed text, so " 21" switches while "021" does
        /// not.
        /// </summary>
        private void SftpSwitch_Checked(object sender, RoutedEventArgs e)
        {
            ProtocolBadge.Text = "SFTP";
            ProtocolHintText.Text = "SFTP (SSH, Port 22)";
            if (PortBox.Text.Trim() == "21") PortBox.Text = "22";
        }

        /// <summary>
        /// The mirror image of SftpSwitch_Checked: only an exact "22" goes back to 21.
        /// </summary>
        private void SftpSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            ProtocolBadge.Text = "FTP";
            ProtocolHintText.Text = "FTP (Port 21)";
            if (PortBox.Text.Trim() == "22") PortBox.Text = "21";
        }

        /// <summary>
        /// Validates the port, the log count and the required fields, builds a fresh AppSettings,
        /// saves it and makes it the new _settings. Any failed check shows a message and returns
        /// without saving. The method has no return value, so callers such as TestDownload_Click
        /// cannot tell whether a save happened.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Validierung (Port)
            if (!int.TryParse(PortBox.Text.Trim(), out int port) || port <= 0 || port > 65535)
            {
                // Covers non-numeric text and values outside 1..65535; for example, 0 and 70000
                // are both rejected here.
                MessageBox.Show("FTP Port ist ungültig.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reads whichever password control is visible, because the hidden one is synced only
            // when ShowPassCheck toggles.
            string password = (ShowPassCheck.IsChecked == true) ? PassTextBox.Text : PassBox.Password;

            // Allows 0 to 5000 entries per type; for example, "5001" or "-1" stops the save.
            if (!int.TryParse(LogsKeepPerTypeBox.Text.Trim(), out int keepPerType) || keepPerType < 0 || keepPerType > 5000)
            {
                MessageBox.Show("Logs behalten (pro Typ) ist ungültig.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // Wichtig: Regeln (ViolationRules) sind in der UI als Backup-Zustand hinterlegt.
            // Beim Speichern der Verbindungseinstellungen dürfen die Regeln nicht "verloren" gehen.
            var s = new AppSettings
            {
                Protocol = SftpSwitch.IsChecked == true ? TransferProtocol.Sftp : TransferProtocol.Ftp,
                Language = (LanguageCombo.SelectedValue as string) ?? _settings.Language ?? "de",

                FtpHost = HostBox.Text.Trim(),
                FtpPort = port,
                FtpUser = UserBox.Text.Trim(),
                FtpPassword = password ?? "",

                RemoteDbPath = RemotePathBox.Text.Trim(),
                RemoteServerSettingsPath = RemoteIniPathBox.Text.Trim(),
                LogsKeepPerType = keepPerType,
                ViolationRules = _settings.ViolationRules ?? new ScumDBTool.Models.ViolationRulesSettings()
            };

            // The check runs on the trimmed values already placed in the new object, so fields
            // that hold only whitespace count as empty.
            if (string.IsNullOrWhiteSpace(s.FtpHost) ||
                string.IsNullOrWhiteSpace(s.FtpUser) ||
                string.IsNullOrWhiteSpace(s.RemoteDbPath) ||
                string.IsNullOrWhiteSpace(s.RemoteServerSettingsPath))
            {
                MessageBox.Show(
                    "Bitte Host, User, Remote DB Path und Remote ServerSettings.ini Path ausfüllen.",
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Writes all connection fields together with the rules copied from the previous state.
            SettingsService.Save(s);
            // Later rule saves and downloads now use these connection values.
            _settings = s; // Backup-Zustand aktualisieren
            StatusText.Text = $"Gespeichert ✅";
        }
        /// <summary>
        /// Each *.json file in the lang folder becomes one entry whose code is the lowercased file
        /// name. The list is sorted by display name, and "de" is added at the top if no file
        /// supplied it. For example, en.json and pt.json give Deutsch, English and PT.
        /// </summary>
        private void LoadLanguages()
        {
            Languages.Clear();

            // The folder sits next to the executable. It is created when missing so that the
            // Directory.GetFiles call below does not fail on a missing directory.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");

            // Falls Ordner fehlt → anlegen (nur sinnvoll für Entwickler/Debug, beim EXE meist vorhanden)
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Alle *.json im lang/ Ordner holen
            var files = Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                // For example, "EN.json" gives the code "en", which matches the lowercased value
                // LoadSettingsToUi selects.
                var code = Path.GetFileNameWithoutExtension(file).Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(code))
                    continue;

                // Display kommt nicht mehr aus json → wir mappen Codes hart:
                var display = GetLanguageDisplayName(code);

                // The display name comes only from the code mapping in GetLanguageDisplayName; the
                // file contents are not read here.
                Languages.Add(new LanguageItem
                {
                    Code = code,
                    Display = display
                });
            }

            // Optional: sortiere alphabetisch nach Display
            var sorted = Languages.OrderBy(x => x.Display).ToList();
            // ObservableCollection cannot sort itself, so it is cleared and refilled in sorted
            // order. The "de" fallback is inserted afterwards, at index 0, so it ends up first
            // rather than in sorted position.
            Languages.Clear();
            foreach (var x in sorted) Languages.Add(x);

            // Falls "de" nicht gefunden wurde, wenigstens de anbieten
            if (!Languages.Any(x => x.Code == "de"))
                Languages.Insert(0, new LanguageItem { Code = "de", Display = "Deutsch" });
        }
        /// <summary>
        /// Unknown codes are shown uppercased, for example "pt" as "PT".
        /// </summary>
        private static string GetLanguageDisplayName(string code)
        {
            return code switch
            {
                "de" => "Deutsch",
                "en" => "English",
                "fr" => "Français",
                "es" => "Español",
                "it" => "Italiano",
                _ => code.ToUpperInvariant()
            };
        }
        /// <summary>
        /// Outside of loading, switches LocalizationService straight away and saves _settings with
        /// only Language changed, without waiting for the Save button. Unsaved edits in other
        /// fields are not written, because _settings holds the last saved state rather than the
        /// current boxes.
        /// </summary>
        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the selection change caused by LoadSettingsToUi, which would otherwise save
            // the settings while they are still being loaded.
            if (_loadingUi) return;

            var lang = LanguageCombo.SelectedValue as string;
            if (lang == null || string.IsNullOrWhiteSpace(lang))
                return;

            lang = lang.Trim().ToLowerInvariant();

            LocalizationService.Instance.SetLanguage(lang);

            _settings.Language = lang;
            SettingsService.Save(_settings);
        }


        /// <summary>
        /// As an async void event handler, it catches every exception itself so none escapes into
        /// the dispatcher. The steps run in order: save, cancel any earlier download, create a new
        /// token, reset progress, download, then read the timestamp.
        /// </summary>
        private async void TestDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the current boxes. If a check in Save_Click fails, it only shows its
                // message, and the download still runs with the previous _settings.
                Save_Click(sender, e);

                // Cancels a download that is still running, so its progress reports stop competing
                // with the new one.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();

                Progress.Value = 0;
                StatusText.Text = "Download läuft…";

                // Progress<T> is created on the UI thread and posts its callbacks back to it, so
                // the service can report from background work and the controls are still updated
                // safely.
                var progress = new Progress<double>(p => Progress.Value = p);
                var status = new Progress<string>(s => StatusText.Text = s);

                // The two flags are shown as True/False lines in the final status text.
                var (dbExists, iniExists) = await _downloader.DownloadLatestAsync(
                    _settings,
                    progress,
                    status,
                    _cts.Token
                );

                // ✅ Stand aus Datei lesen
                var stamp = DbInfoService.LoadDownloadedAt();

                // A null timestamp is shown as "-"; otherwise it is formatted as day.month.year
                // hours:minutes.
                StatusText.Text =
                    $"Aktualisierung fertig ✅\n" +
                    $"DB:  {dbExists}\n" +
                    $"INI: {iniExists}\n" +
                    $"Stand: {(stamp == null ? "-" : stamp.Value.ToString("dd.MM.yyyy HH:mm"))}";
            }
            catch (FtpDbDownloadService.UserMessageException ex)
            {
                // Messages from UserMessageException are shown as they are, in a styled dialog
                // owned by the page's window.
                StyledMessageBox.Show(Window.GetWindow(this), ex.Message, "Verbindung fehlgeschlagen");
                StatusText.Text = "❌ " + ex.Message;
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation surfaces as OperationCanceledException, for example
                // when a second click cancels this download's token; only the status line changes.
                StatusText.Text = "Abgebrochen.";
            }
            catch (Exception ex)
            {
                // Any other failure gets both a dialog and a status line prefixed with the
                // exception message.
                StyledMessageBox.Show(Window.GetWindow(this), $"Unerwarteter Fehler:\n{ex.Message}", "Fehler");
                StatusText.Text = "❌ Unerwarteter Fehler: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the masked value into the plain box before showing it, so no edit made in the
        /// hidden box is lost.
        /// </summary>
        private void ShowPassCheck_Checked(object sender, RoutedEventArgs e)
        {
            PassTextBox.Text = PassBox.Password;
            PassTextBox.Visibility = Visibility.Visible;
            PassBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Copies the plain text back into the PasswordBox, so edits made while the password was
        /// visible are kept.
        /// </summary>
        private void ShowPassCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            PassBox.Password = PassTextBox.Text;
            PassBox.Visibility = Visibility.Visible;
            PassTextBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the tier panel instead of the per-person panel. The hint text here is fixed
        /// German, while LoadRulesToUi uses the localized keys.
        /// </summary>
        private void VehicleExpertModeCheck_Checked(object sender, RoutedEventArgs e)
        {
            VehicleExpertPanel.Visibility = Visibility.Visible;
            VehiclePerPersonPanel.Visibility = Visibility.Collapsed;
            VehicleModeHintText.Text = "Expertenmodus: Staffelung nach Squadgröße / Zonen";
        }

        /// <summary>
        /// Switches back to the simple per-person panel; SaveRules_Click then validates and saves
        /// only the per-person limits.
        /// </summary>
        private void VehicleExpertModeCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            VehicleExpertPanel.Visibility = Visibility.Collapsed;
            VehiclePerPersonPanel.Visibility = Visibility.Visible;
            VehicleModeHintText.Text = "Einfach: Pro Person (pro Fahrzeugtyp)";
        }

        // ----------------------------
        // REGELN / SERVERSETTINGS.INI
        // ----------------------------
        private void LoadRulesToUi()
        {
            // Creates missing rule collections and default entries directly in _settings, so
            // defaults exist in memory before any save and are written by the next save of either
            // kind.
            _settings.ViolationRules ??= new ViolationRulesSettings();

            _settings.ViolationRules.CabinetNeedles ??= new Dictionary<string, bool>();

            // A missing key is written back with its default, so the dictionary holds all three
            // keys afterwards; for example, an empty dictionary ends up with all three set to
            // true.
            bool GetNeedle(string key, bool def)
            {
                if (_settings.ViolationRules.CabinetNeedles.TryGetValue(key, out var v))
                    return v;

                _settings.ViolationRules.CabinetNeedles[key] = def;
                return def;
            }

            // These three keys must match the ones SaveRules_Click writes, or each save would add
            // entries that the load never reads.
            CabNeedle_CabinetLarge.IsChecked = GetNeedle("BP_Cabinet_Large_Wood", true);
            CabNeedle_WardrobeImprovised.IsChecked = GetNeedle("BP_Wardrobe_Improvised_Wood", true);
            CabNeedle_KitchenElement.IsChecked = GetNeedle("BP_Kitchen_Element", true);
            BaseMinConditionBox.Text = _settings.ViolationRules.BaseMinConditionPercent.ToString(CultureInfo.InvariantCulture);

            // ---- Fahrzeuge (Max) ----
            MaxVehiclesSoloBox.Text = _settings.ViolationRules.MaxVehiclesSolo.ToString(CultureInfo.InvariantCulture);
            // Solo and squad maximums apply in expert mode, but they are loaded in both modes so
            // switching modes shows the stored values.
            MaxVehiclesSquadBox.Text = _settings.ViolationRules.MaxVehiclesSquad.ToString(CultureInfo.InvariantCulture);

            // ---- Pro Person (einfach) ----
            _settings.ViolationRules.VehiclePerPersonLimits ??= new List<VehiclePerPersonLimit>();

            // default: fehlende Typen anlegen
            foreach (var cls in VehicleClassList)
            {
                // Matching ignores case, so an existing "vehicle:bpc_rager" counts as present and
                // no second Rager entry is added with the default of 1.
                if (!_settings.ViolationRules.VehiclePerPersonLimits.Any(x =>
                    string.Equals(x.VehicleClass, cls, StringComparison.OrdinalIgnoreCase)))
                {
                    _settings.ViolationRules.VehiclePerPersonLimits.Add(new VehiclePerPersonLimit
                    {
                        VehicleClass = cls,
                        MaxPerPerson = 1
                    });
                }
            }

            // Liste sortieren und ins Grid
            _vehiclePerPersonItems = new ObservableCollection<VehiclePerPersonLimit>(
                _settings.ViolationRules.VehiclePerPersonLimits
                    .OrderBy(x => x.VehicleClass, StringComparer.OrdinalIgnoreCase)
            );

            // The grid works on a collection sorted by class name. In simple mode SaveRules_Click
            // reads this collection back into VehiclePerPersonLimits.
            VehiclePerPersonGrid.ItemsSource = _vehiclePerPersonItems;

            // ---- Modus anwenden ----
            var isExpert = _settings.ViolationRules.VehicleMode == VehicleRuleMode.ExpertTiers;

            // The panels and hint are also set directly below, so the view is right whether or not
            // the checkbox handlers run for this assignment.
            VehicleExpertModeCheck.IsChecked = isExpert;
            VehicleExpertPanel.Visibility = isExpert ? Visibility.Visible : Visibility.Collapsed;
            VehiclePerPersonPanel.Visibility = isExpert ? Visibility.Collapsed : Visibility.Visible;
            VehicleModeHintText.Text = isExpert
                ? LocalizationService.Instance["settings.rules.vehicleModeHint.expert"]
                : LocalizationService.Instance["settings.rules.vehicleModeHint.simple"];

            // ---- Flugzeug / Boot ----
            ApplyStarRule(EnablePlanesCheck, MaxPlanesSoloBox, MaxPlanesSquadBox,
                _settings.ViolationRules.MaxPlanesSolo, _settings.ViolationRules.MaxPlanesSquad,
                defaultSolo: 1, defaultSquad: 2);

            // Boats default to 1 solo and 3 squad when the rule is on but a stored value is
            // negative; the same defaults are used by the Checked handler below.
            ApplyStarRule(EnableBoatsCheck, MaxBoatsSoloBox, MaxBoatsSquadBox,
                _settings.ViolationRules.MaxBoatsSolo, _settings.ViolationRules.MaxBoatsSquad,
                defaultSolo: 1, defaultSquad: 3);

            // ---- Banner ----
            ApplyStarRule(EnableFlagsCheck, MaxFlagsSoloBox, MaxFlagsSquadBox,
            _settings.ViolationRules.MaxFlagsSolo, _settings.ViolationRules.MaxFlagsSquad,
            defaultSolo: 1, defaultSquad: 1);

            // ---- Kisten ----
            ApplyStarSingleRule(EnableChestsCheck, MaxChestsPerBaseBox, _settings.ViolationRules.MaxChestsPerBase, defaultValue: 50);

            // ---- Basen ohne Banner ----
            EnableBasesWithoutFlagsCheck.IsChecked = _settings.ViolationRules.BasesWithoutFlags != FeatureMode.Off;
            // Any value other than FeatureMode.Off turns the rule on, and the inner checkbox can
            // be used only while the rule is on.
            BasesWithoutFlagsValueCheck.IsEnabled = EnableBasesWithoutFlagsCheck.IsChecked == true;
            // The inner box is ticked only for the stored value 1. SaveRules_Click writes 1 for
            // ticked and 0 for unticked.
            BasesWithoutFlagsValueCheck.IsChecked = (_settings.ViolationRules.BasesWithoutFlags == 1);

            // ---- Tabellen ----
            _vehicleTierItems = new ObservableCollection<SquadTierLimit>(
                (_settings.ViolationRules.VehicleSquadTiers ?? new List<SquadTierLimit>())
                .OrderBy(t => t.SquadSize));
            // A null tier list shows an empty grid, and rows appear sorted by squad size whatever
            // their stored order.
            VehicleTierGrid.ItemsSource = _vehicleTierItems;

            _wardrobeTierItems = new ObservableCollection<SquadTierLimit>(
                (_settings.ViolationRules.WardrobeSquadTiers ?? new List<SquadTierLimit>())
                .OrderBy(t => t.SquadSize));
            WardrobeTierGrid.ItemsSource = _wardrobeTierItems;
            // The handlers below close over this page's controls and defaults, so they are
            // attached once even if rules are loaded again.
            if (!_rulesEventsWired)
            {
                _rulesEventsWired = true;

                // Flugzeug
                EnablePlanesCheck.Checked += (_, __) =>
                    OnStarPairEnabled(MaxPlanesSoloBox, MaxPlanesSquadBox, defaultSolo: 1, defaultSquad: 2);

                EnablePlanesCheck.Unchecked += (_, __) =>
                    OnStarPairDisabled(MaxPlanesSoloBox, MaxPlanesSquadBox);

                // Boot
                EnableBoatsCheck.Checked += (_, __) =>
                    OnStarPairEnabled(MaxBoatsSoloBox, MaxBoatsSquadBox, defaultSolo: 1, defaultSquad: 3);

                EnableBoatsCheck.Unchecked += (_, __) =>
                    OnStarPairDisabled(MaxBoatsSoloBox, MaxBoatsSquadBox);

                // Banner
                EnableFlagsCheck.Checked += (_, __) =>
                    OnStarPairEnabled(MaxFlagsSoloBox, MaxFlagsSquadBox, defaultSolo: 1, defaultSquad: 1);

                EnableFlagsCheck.Unchecked += (_, __) =>
                    OnStarPairDisabled(MaxFlagsSoloBox, MaxFlagsSquadBox);

                // Kisten/Basis
                EnableChestsCheck.Checked += (_, __) =>
                    OnStarSingleEnabled(MaxChestsPerBaseBox, defaultValue: 50);

                EnableChestsCheck.Unchecked += (_, __) =>
                    OnStarSingleDisabled(MaxChestsPerBaseBox);

                // Basen ohne Banner
                EnableBasesWithoutFlagsCheck.Checked += (_, __) =>
                {
                    // Enabling the rule allows editing. An indeterminate inner box starts as
                    // allowed, while an existing true or false is kept.
                    BasesWithoutFlagsValueCheck.IsEnabled = true;
                    // eindeutig: wenn aktiv, starte auf Erlauben
                    if (BasesWithoutFlagsValueCheck.IsChecked == null)
                        BasesWithoutFlagsValueCheck.IsChecked = true;
                };

                EnableBasesWithoutFlagsCheck.Unchecked += (_, __) =>
                {
                    // Disabling also clears the inner box, so re-enabling starts from unticked
                    // rather than from the previous choice.
                    BasesWithoutFlagsValueCheck.IsEnabled = false;
                    BasesWithoutFlagsValueCheck.IsChecked = false;
                };
            }
            // Runs last, so a database problem while reading zones cannot stop the rule controls
            // from being filled.
            LoadZoneNamesSafe();
        }
        /// <summary>
        /// Rebuilds the zone list: first the empty "no zone" entry, then the zone names for map 1,
        /// sorted. Any exception is swallowed, leaving whatever was added before the failure, which
        /// is at least the empty entry.
        /// </summary>
        private void LoadZoneNamesSafe()
        {
            try
            {
                _zoneNames.Clear();
                _zoneNames.Add(""); // Default "keine Zone"

                // ZoneQueryService braucht ScumDbService (Service)
                var svc = new ZoneQueryService(new ScumDbService());

                var zones = svc.LoadZoneConfigNames(mapId: 1);

                foreach (var z in zones.OrderBy(x => x))
                    _zoneNames.Add(z);
            }
            catch
            {
                // wenn DB fehlt/locked etc. → nur Default lassen
            }
        }
        /// <summary>
        /// The rule counts as on unless both values are -1. For example, solo -1 and squad 3 turn
        /// it on and show the default solo with squad 3; both -1 turn it off, show -1 in both boxes
        /// and disable them; solo -5 shows the default because it is negative.
        /// </summary>
        private static void ApplyStarRule(
     CheckBox enable,
     TextBox solo,
     TextBox squad,
     int soloVal,
     int squadVal,
     int defaultSolo,
     int defaultSquad)
        {
            // enabled, wenn nicht beide -1 sind
            var on = !(soloVal == -1 && squadVal == -1);

            // The checkbox and both boxes follow the same on/off state, so the user can only edit
            // numbers while the rule is active.
            enable.IsChecked = on;
            solo.IsEnabled = on;
            squad.IsEnabled = on;

            // Textanzeige
            solo.Text = (on ? soloVal : -1).ToString(CultureInfo.InvariantCulture);
            squad.Text = (on ? squadVal : -1).ToString(CultureInfo.InvariantCulture);
            // Replaces negative values with the defaults only when the rule is on, so an active
            // rule never shows -1 in one of its boxes.
            if (on)
            {
                if (soloVal < 0) solo.Text = defaultSolo.ToString(CultureInfo.InvariantCulture);
                if (squadVal < 0) squad.Text = defaultSquad.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Only exactly -1 means off; any other negative value shows the default. For example, -2
        /// turns the rule on and shows 50 for chests.
        /// </summary>
        private static void ApplyStarSingleRule(CheckBox enable, TextBox box, int value, int defaultValue)
        {
            var on = value != -1;

            enable.IsChecked = on;
            box.IsEnabled = on;

            box.Text = (on ? value : -1).ToString(CultureInfo.InvariantCulture);
            if (on && value < 0) box.Text = defaultValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only a box holding exactly "-1" gets its default, so numbers the user entered before
        /// disabling and re-enabling are kept.
        /// </summary>
        private static void OnStarPairEnabled(TextBox solo, TextBox squad, int defaultSolo, int defaultSquad)
        {
            solo.IsEnabled = true;
            squad.IsEnabled = true;
            if (solo.Text.Trim() == "-1") solo.Text = defaultSolo.ToString(CultureInfo.InvariantCulture);
            if (squad.Text.Trim() == "-1") squad.Text = defaultSquad.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes -1 into both boxes, the same off value that ReadStarPair returns for an unticked
        /// checkbox.
        /// </summary>
        private static void OnStarPairDisabled(TextBox solo, TextBox squad)
        {
            solo.IsEnabled = false;
            squad.IsEnabled = false;
            solo.Text = "-1";
            squad.Text = "-1";
        }

        /// <summary>
        /// Single-value counterpart of OnStarPairEnabled: only a box holding "-1" is reset to the
        /// default.
        /// </summary>
        private static void OnStarSingleEnabled(TextBox box, int defaultValue)
        {
            box.IsEnabled = true;
            if (box.Text.Trim() == "-1") box.Text = defaultValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts the box back to the off value -1 and locks it.
        /// </summary>
        private static void OnStarSingleDisabled(TextBox box)
        {
            box.IsEnabled = false;
            box.Text = "-1";
        }

        /// <summary>
        /// A new row starts at squad size 1 with a maximum of 2. Adding it next to an existing
        /// size-1 row without editing fails the duplicate check when rules are saved in expert
        /// mode.
        /// </summary>
        private void AddVehicleTier_Click(object sender, RoutedEventArgs e)
        {
            _vehicleTierItems.Add(new SquadTierLimit { SquadSize = 1, MaxValue = 2 });
        }

        /// <summary>
        /// Does nothing when no row is selected.
        /// </summary>
        private void RemoveVehicleTier_Click(object sender, RoutedEventArgs e)
        {
            if (VehicleTierGrid.SelectedItem is SquadTierLimit sel)
                _vehicleTierItems.Remove(sel);
        }

        /// <summary>
        /// New wardrobe rows start at squad size 1 with a maximum of 10.
        /// </summary>
        private void AddWardrobeTier_Click(object sender, RoutedEventArgs e)
        {
            _wardrobeTierItems.Add(new SquadTierLimit { SquadSize = 1, MaxValue = 10 });
        }

        /// <summary>
        /// Like the vehicle grid, only the selected row is removed and nothing happens without a
        /// selection.
        /// </summary>
        private void RemoveWardrobeTier_Click(object sender, RoutedEventArgs e)
        {
            if (WardrobeTierGrid.SelectedItem is SquadTierLimit sel)
                _wardrobeTierItems.Remove(sel);
        }
        /// <summary>
        /// Validates the controls and writes them into _settings.ViolationRules in place, then
        /// saves the whole settings object. The first failed check throws; the catch shows its
        /// message and nothing is written to disk, but values assigned before the failure stay
        /// changed in _settings in memory.
        /// </summary>
        private void SaveRules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The rules object is edited in place through r, so every assignment below changes
                // _settings directly.
                _settings.ViolationRules ??= new ViolationRulesSettings();
                var r = _settings.ViolationRules;

                // Fahrzeug-Modus
                r.VehicleMode = (VehicleExpertModeCheck.IsChecked == true)
                    ? VehicleRuleMode.ExpertTiers
                    : VehicleRuleMode.PerPersonSimple;

                // Basis Regeln
                r.BaseMinConditionPercent = ReadIntRange(BaseMinConditionBox, 0, 100, "Basen min Zustand (%)");

                // Only the active mode's data is validated and replaced; the stored data of the
                // other mode is left as it was.
                if (r.VehicleMode == VehicleRuleMode.ExpertTiers)
                {
                    r.MaxVehiclesSolo = ReadIntMin(MaxVehiclesSoloBox, 0, "Max Fahrzeuge (Solo)");
                    r.MaxVehiclesSquad = ReadIntMin(MaxVehiclesSquadBox, 0, "Max Fahrzeuge (Squad)");

                    // Each row is copied, and the "(keine)" zone placeholder becomes an empty
                    // string, so the saved tiers never contain the display text.
                    var tiers = _vehicleTierItems
                        .Select(t => new SquadTierLimit
                        {
                            SquadSize = t.SquadSize,
                            MaxValue = t.MaxValue,
                            Zones = (t.Zones == "(keine)") ? "" : t.Zones
                        })
                        .OrderBy(t => t.SquadSize)
                        .ToList();

                    if (tiers.Any(t => t.MaxValue < 0)) throw new Exception("Fahrzeug-Staffelung: Max Fahrzeuge muss >= 0 sein.");
                    if (tiers.Any(t => t.SquadSize <= 0)) throw new Exception("Fahrzeug-Staffelung: Squadgröße muss > 0 sein.");
                    // Squad sizes must be unique; for example, two rows with size 2 abort the
                    // save.
                    if (tiers.GroupBy(t => t.SquadSize).Any(g => g.Count() > 1))
                        throw new Exception("Fahrzeug-Staffelung: Squadgröße darf nicht doppelt vorkommen.");

                    r.VehicleSquadTiers = tiers;
                }
                else
                {
                    // Pro Person (Grundregel)
                    var limits = _vehiclePerPersonItems.ToList();
                    // Checked before the duplicate grouping below, which calls Trim on
                    // VehicleClass and would fail on a null value.
                    if (limits.Any(x => string.IsNullOrWhiteSpace(x.VehicleClass)))
                        throw new Exception("Pro Person: VehicleClass darf nicht leer sein.");
                    if (limits.Any(x => x.MaxPerPerson < 0))
                        throw new Exception("Pro Person: Max pro Person muss >= 0 sein.");
                    // Duplicates are found after trimming and lowercasing, so "Vehicle:BPC_Rager"
                    // and "vehicle:bpc_rager " clash.
                    if (limits.GroupBy(x => x.VehicleClass.Trim().ToLowerInvariant()).Any(g => g.Count() > 1))
                        throw new Exception("Pro Person: Fahrzeugtyp darf nicht doppelt vorkommen.");

                    // Brings back any known class that is missing from the grid, with 1 per
                    // person, so the saved list always covers every entry of VehicleClassList.
                    foreach (var cls in VehicleClassList)
                    {
                        if (!limits.Any(x => string.Equals(x.VehicleClass, cls, StringComparison.OrdinalIgnoreCase)))
                            limits.Add(new VehiclePerPersonLimit { VehicleClass = cls, MaxPerPerson = 1 });
                    }

                    // Stored sorted by class name ignoring case, the same order LoadRulesToUi
                    // shows.
                    r.VehiclePerPersonLimits = limits
                        .OrderBy(x => x.VehicleClass, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                // MaxValue -1 turns a wardrobe tier off, so only the squad size is checked.
                if (_wardrobeTierItems.Any(t => t.SquadSize <= 0)) throw new Exception("Wardrobe-Staffelung: Squadgröße muss > 0 sein.");
                // Wardrobe tiers are stored sorted by squad size, in the same order the grid is
                // loaded in.
                r.WardrobeSquadTiers = _wardrobeTierItems.OrderBy(t => t.SquadSize).ToList();

                // Flugzeug / Boot
                ReadStarPair(EnablePlanesCheck, MaxPlanesSoloBox, MaxPlanesSquadBox,
                    out int pSolo, out int pSquad, "Max Flugzeug*");
                // Values are -1 when the plane rule is unticked; otherwise both have been checked
                // to be at least 0.
                r.MaxPlanesSolo = pSolo;
                r.MaxPlanesSquad = pSquad;

                ReadStarPair(EnableBoatsCheck, MaxBoatsSoloBox, MaxBoatsSquadBox,
                    out int bSolo, out int bSquad, "Max Boote*");
                r.MaxBoatsSolo = bSolo;
                r.MaxBoatsSquad = bSquad;

                // Banner
                ReadStarPair(
                EnableFlagsCheck, MaxFlagsSoloBox, MaxFlagsSquadBox,
                out int flagsSolo, out int flagsSquad, "Max Flaggen*");

                r.MaxFlagsSolo = flagsSolo;
                r.MaxFlagsSquad = flagsSquad;

                // Kisten
                ReadStarSingle(EnableChestsCheck, MaxChestsPerBaseBox, out int chests, "Kisten pro Basis*");
                r.MaxChestsPerBase = chests;

                // Zone overrides are checked even though the controls here do not edit them. A
                // null entry, a blank name, or a name repeated after trimming and lowercasing
                // aborts the whole save. The null and blank check runs first so that the grouping
                // can safely read ZoneConfigName.
                r.ZoneOverrides ??= new List<ZoneRuleOverride>();

                var zones = r.ZoneOverrides.ToList();

                // 1) Leere Zonen blocken
                if (zones.Any(z => z == null || string.IsNullOrWhiteSpace(z.ZoneConfigName)))
                    throw new Exception("Zonen-Regeln: ZoneConfigName darf nicht leer sein.");

                // 2) Doppelte Zonen blocken
                if (zones.GroupBy(z => z.ZoneConfigName.Trim().ToLowerInvariant())
                         .Any(g => g.Count() > 1))
                    throw new Exception("Zonen-Regeln: ZoneConfigName darf nicht doppelt vorkommen.");

                // Basen ohne Banner
                if (EnableBasesWithoutFlagsCheck.IsChecked == true)
                    r.BasesWithoutFlags = (BasesWithoutFlagsValueCheck.IsChecked == true) ? 1 : 0;
                else
                    r.BasesWithoutFlags = FeatureMode.Off;

                // Each of the three keys always gets a value, and an indeterminate checkbox is
                // stored as false.
                r.CabinetNeedles ??= new Dictionary<string, bool>();

                r.CabinetNeedles["BP_Cabinet_Large_Wood"] = CabNeedle_CabinetLarge.IsChecked == true;
                r.CabinetNeedles["BP_Wardrobe_Improvised_Wood"] = CabNeedle_WardrobeImprovised.IsChecked == true;
                r.CabinetNeedles["BP_Kitchen_Element"] = CabNeedle_KitchenElement.IsChecked == true;

                // Saves the whole settings object, including the connection values from the last
                // load or save rather than whatever is in the connection boxes now.
                SettingsService.Save(_settings);
                RulesStatusText.Text = "Regeln gespeichert ✅";
            }
            catch (Exception ex)
            {
                RulesStatusText.Text = "Regeln FEHLER ❌";
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Parses with the invariant culture and throws with the given label; SaveRules_Click turns
        /// this into a message. For example, "150" with a range of 0 to 100 gives the
        /// between-min-and-max error.
        /// </summary>
        private static int ReadIntRange(TextBox box, int min, int max, string label)
        {
            if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                throw new Exception($"{label} ist ungültig.");
            if (v < min || v > max)
                throw new Exception($"{label} muss zwischen {min} und {max} liegen.");
            return v;
        }

        /// <summary>
        /// Reacts only when the combo box has keyboard focus or the mouse over it, so selection
        /// changes made while grid rows load or bind are ignored. The "(keine)" placeholder is
        /// cleared to an empty value.
        /// </summary>
        private void ZoneCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox cb) return;
            if (!cb.IsKeyboardFocusWithin && !cb.IsMouseOver) return;

            // Wenn "(keine)" gewählt wurde: als leere Zone speichern
            if (cb.SelectedItem is string s && s == "(keine)")
            {
                cb.SelectedItem = null;
                cb.Text = "";
            }

            // Dropdown sofort schließen
            cb.IsDropDownOpen = false;

            // The source update and cell commit are queued at Background priority, so they run
            // after the ComboBox and DataGrid have finished handling the current selection change.
            cb.Dispatcher.BeginInvoke(new Action(() =>
            {
                cb.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
                cb.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();

                // wichtig: Zelle committen, sonst springt wieder was
                var grid = FindAncestor<DataGrid>(cb);
                // Committing the cell pushes the chosen zone into the row object before the grid
                // leaves edit mode.
                grid?.CommitEdit(DataGridEditingUnit.Cell, true);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The first click only opens the list. Marking the event handled stops the same click from
        /// also selecting an item under the mouse.
        /// </summary>
        private void ZoneCombo_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not ComboBox cb) return;

            // 1. Klick: nur öffnen, NICHT direkt auswählen
            if (!cb.IsDropDownOpen)
            {
                cb.IsDropDownOpen = true;
                e.Handled = true; // verhindert sofortige Auswahl
            }
        }

        /// <summary>
        /// Catches a "(keine)" choice when the list closes and writes the empty value to both bound
        /// properties at once.
        /// </summary>
        private void ZoneCombo_DropDownClosed(object sender, System.EventArgs e)
        {
            if (sender is not ComboBox cb) return;

            // Falls "(keine)" gewählt wurde → zurück auf leer
            if (cb.SelectedItem is string s && s == "(keine)")
            {
                cb.SelectedItem = null;
                cb.Text = "";

                // Source sofort aktualisieren:
                cb.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
                cb.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
            }
        }
        /// <summary>
        /// Walks up the visual tree to the first parent of type T, or null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject child) where T : DependencyObject
        {
            // The search starts at the parent, so the child itself is never returned even when it
            // is already a T.
            var cur = System.Windows.Media.VisualTreeHelper.GetParent(child);
            while (cur != null && cur is not T)
                cur = System.Windows.Media.VisualTreeHelper.GetParent(cur);
            return cur as T;
        }

        /// <summary>
        /// Same parsing as ReadIntRange but with only a lower bound; for example, "-3" with a
        /// minimum of 0 throws the at-least error.
        /// </summary>
        private static int ReadIntMin(TextBox box, int min, string label)
        {
            if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                throw new Exception($"{label} ist ungültig.");
            if (v < min)
                throw new Exception($"{label} muss >= {min} sein.");
            return v;
        }

        /// <summary>
        /// Pair mit Stern: Checkbox = Regel aktiv; wenn aktiv: beide Zahlen müssen gesetzt sein (>=0), sonst Fehler.
        /// Wenn inaktiv: beide = -1.
        /// </summary>
        private static void ReadStarPair(CheckBox enable, TextBox soloBox, TextBox squadBox, out int solo, out int squad, string label)
        {
            // An unticked or indeterminate checkbox counts as off and yields -1 for both values,
            // whatever the boxes contain.
            if (enable.IsChecked != true)
            {
                solo = -1;
                squad = -1;
                return;
            }

            // The solo box is read first, so when both are invalid the error names the solo value.
            solo = ReadIntMin(soloBox, 0, label + " (Solo)");
            squad = ReadIntMin(squadBox, 0, label + " (Squad)");
        }

        /// <summary>
        /// Single mit Stern: Checkbox = Regel aktiv; wenn aktiv: Zahl >=0 sonst Fehler.
        /// Wenn inaktiv: -1.
        /// </summary>
        private static void ReadStarSingle(CheckBox enable, TextBox box, out int value, string label)
        {
            // Anything but a ticked checkbox gives -1 without reading the box.
            if (enable.IsChecked != true)
            {
                value = -1;
                return;
            }
            value = ReadIntMin(box, 0, label);
        }


        private void BasesWithoutFlagsValueCheck_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
