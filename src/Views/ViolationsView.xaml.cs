/*
 * Shows rule-violation reports from the SCUM database in five grids: cabinets, flags, vehicles,
 * low base health and bases without flags. The constructor loads settings once, builds the chain
 * of query services and calls Reload. Reload derives query parameters from the violation rules,
 * runs each query and binds the results. A context-menu handler turns the selected row into a
 * #teleport command on the clipboard. It finds coordinates by reflection, so any row type with
 * suitably named properties works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ScumDBTool.Models;
using ScumDBTool.Services;

namespace ScumDBTool.Views
{
    public partial class ViolationsView : Page
    {
        /// <summary>
        /// Read once in the constructor; Reload uses this same object, so rule changes reach the
        /// grids only if they are made on it.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly ViolationQueryService _q;

        private List<CabinetViolationRow> _cabinetRows = new();
        private List<FlagViolationRow> _flagRows = new();
        private List<VehicleViolationRow> _vehicleRows = new();
        private List<BaseHealthViolationRow> _baseHealthRows = new();
        private List<BaseWithoutFlagViolationRow> _basesNoFlagRows = new();

        /// <summary>
        /// Screen marker size controls.
        /// 
        /// - MarkerScreenBase: base marker diameter in WPF units (1 unit = 1/96 inch on a typical 96 DPI display)
        /// - MarkerScreenMin/Max: clamp so markers don't become too tiny/too huge when zooming
        /// 
        /// Tip:
        /// If you want markers bigger, first increase MarkerScreenBase (e.g. 12 -> 14).
        /// If you want them smaller, decrease MarkerScreenBase (e.g. 12 -> 10).
        /// </summary>
        private const double MarkerScreenBase = 12.0;

        private const double MarkerScreenMin = 8.0;
        private const double MarkerScreenMax = 22.0;

        public ViolationsView()
        {
            InitializeComponent();

            _settings = SettingsService.LoadOrCreate();
            _ = AppPaths.LocalDbPath; // vorhanden machen

            // All query services share this one ScumDbService instance, and the zone service is
            // passed into the violation service.
            var svc = new ScumDbService();
            var zones = new ZoneQueryService(svc);
            _q = new ViolationQueryService(svc, _settings, zones);

            Reload();
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void Reload()
        {
            // A null rules object falls back to defaults and a null CabinetNeedles map yields no
            // needles; only toggles set to true become search terms.
            var rules = _settings.ViolationRules ?? new ViolationRulesSettings();

            // Cabinets: Needles aus UI-Toggles
            var cabinetNeedles = (rules.CabinetNeedles ?? new Dictionary<string, bool>())
                .Where(kv => kv.Value)
                .Select(kv => kv.Key)
                .ToArray();

            // Base Health: Slider ist 0..100 => fraction
            var minPct = rules.BaseMinConditionPercent;
            // Clamping before dividing keeps the fraction within 0..1: 150 becomes 100 and then
            // 1.0, -5 becomes 0, and 45 becomes 0.45.
            if (minPct < 0) minPct = 0;
            if (minPct > 100) minPct = 100;
            var minFrac = minPct / 100.0;

            // Bases without flags: nur ausführen wenn Feature aktiv
            _basesNoFlagRows = (rules.BasesWithoutFlags != FeatureMode.Off)
                ? _q.LoadBasesWithoutFlagViolations(300)
                : new List<BaseWithoutFlagViolationRow>();

            // Cabinets/Flags/Vehicles/BaseHealth wie bisher
            _cabinetRows = _q.LoadCabinetViolations(cabinetNeedles);
            _flagRows = _q.LoadFlagViolations("%BP_Base_Flag%");
            _vehicleRows = _q.LoadVehicleViolations(rules);
            _baseHealthRows = _q.LoadBaseHealthViolations(minFrac);

            // The grids get their new sources only after every query has returned.
            CabinetsGrid.ItemsSource = _cabinetRows;
            FlagsGrid.ItemsSource = _flagRows;
            VehiclesGrid.ItemsSource = _vehicleRows;
            BaseHealthGrid.ItemsSource = _baseHealthRows;
            BasesNoFlagGrid.ItemsSource = _basesNoFlagRows;
        }

        private void ShowBase_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Platzhalter: Base Center + Map kommt als nächstes.");
        }

        private void CopyTeleport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The row is the hosting DataGrid's SelectedItem, so nothing is copied unless a
                // row is selected in that grid.
                var row = GetContextRowFromMenuItem(sender);
                if (row == null)
                {
                    MessageBox.Show("Keine Zeile ausgewählt.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (!TryGetTeleportFromRow(row, out var x, out var y))
                {
                    MessageBox.Show("Für diesen Eintrag sind keine Koordinaten verfügbar.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Coordinates are formatted with F and z is fixed at 0; for example x=1234.567 and
                // y=-500 give "#teleport 1234.57 -500 0".
                Clipboard.SetText($"#teleport {F(x)} {F(y)} 0");
                MessageBox.Show("Teleport in die Zwischenablage kopiert.", "OK", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowFlags_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Platzhalter: Flags Points Map kommt als nächstes.");
        }

        /// <summary>
        /// Invariant culture keeps the dot as the decimal separator under a German locale, and
        /// "0.##" keeps at most two decimals and drops trailing zeros: 5.0 gives "5" and 2.5 gives
        /// "2.5".
        /// </summary>
        private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        // ---------- Helpers (robust über Reflection; braucht keine PublicPos & Co.) ----------

        /// <summary>
        /// Try to extract a "teleport target" coordinate from violation rows.
        /// Supports different naming conventions across the row types.
        /// </summary>
        private static bool TryGetTeleportFromRow(object row, out double x, out double y)
        {
            // Each axis is searched on its own through its name list, first the base, center and
            // position names, then the flag names; a pair succeeds only if both axes yield a
            // number.
            x = 0;
            y = 0;

            // Preferred: "Base" coordinates if present
            if (TryGetDouble(row, out x, "BaseX", "base_x", "baseX", "CenterX", "center_x", "PosX", "pos_x", "X", "x", "WorldX", "world_x") &&
                TryGetDouble(row, out y, "BaseY", "base_y", "baseY", "CenterY", "center_y", "PosY", "pos_y", "Y", "y", "WorldY", "world_y"))
            {
                return true;
            }

            // Fallback: some viewmodels store a flag point and/or base point under other names
            if (TryGetDouble(row, out x, "FlagX", "flag_x", "FlagPosX", "flagPosX") &&
                TryGetDouble(row, out y, "FlagY", "flag_y", "FlagPosY", "flagPosY"))
            {
                return true;
            }

            // Needed because a flag x found without a flag y would otherwise stay set; the caller
            // gets zeros for both together with false.
            x = 0;
            y = 0;
            return false;
        }

        private static bool TryGetDouble(object obj, out double value, params string[] names)
        {
            // Names are tried in order, and the first property that exists, is non-null and
            // converts wins; value stays 0 when none does.
            value = 0;
            var t = obj.GetType();

            foreach (var name in names)
            {
                // Case-insensitive lookup of public instance properties only, so fields and
                // non-public members are never read.
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (p == null) continue;

                var raw = p.GetValue(obj);
                // Null and DBNull count as missing, so the next name is tried instead of returning
                // 0.
                if (raw == null || raw is DBNull) continue;

                try
                {
                    // direct numeric
                    if (raw is double d) { value = d; return true; }
                    if (raw is float f) { value = f; return true; }
                    if (raw is int i) { value = i; return true; }
                    if (raw is long l) { value = l; return true; }
                    if (raw is decimal m) { value = (double)m; return true; }

                    // string -> parse
                    if (raw is string s && !string.IsNullOrWhiteSpace(s))
                    {
                        // Invariant parsing with NumberStyles.Float accepts forms such as "-12.5"
                        // or "1.5e3" (1500); a failed parse falls through to Convert below.
                        if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pd))
                        {
                            value = pd;
                            return true;
                        }
                    }

                    // last chance: Convert
                    value = Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
                catch
                {
                    // weiter probieren mit anderem name
                }
            }

            return false;
        }

        private object? GetContextRowFromMenuItem(object sender)
        {
            if (sender is not MenuItem mi) return null;

            // Only a menu item whose direct parent is a ContextMenu opened on a DataGrid yields a
            // row; nested menu items or other hosts return null.
            if (mi.Parent is ContextMenu cm && cm.PlacementTarget is DataGrid grid)
                return grid.SelectedItem;

            return null;
        }
    }
}
