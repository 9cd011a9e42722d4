/*
 * Code-behind for a WPF page that looks up a game player by name and shows profile, lost bank
 * cards, squad, vehicles, containers, survival stats and log entries. Typing in the search combo
 * box fetches name suggestions in the background after a short delay, cancelling any older fetch.
 * Enter, the search button or a handed-over name all lead to Search_Click, which loads the result
 * off the UI thread and then either lists candidates, reports no match, or calls Render. Render
 * fills every panel and starts an async log load whose finally step hides the busy overlay that
 * Search_Click showed. The last loaded result is kept in _last for the chest map and for candidate
 * picks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using ScumDBTool.Models;
using ScumDBTool.Services;

namespace ScumDBTool.Views
{
    public partial class PlayersView : Page
    {
        /// <summary>
        /// Single service instance shared by every query on this page, from the background tasks as
        /// well as the UI thread.
        /// </summary>
        private readonly PlayerInfoService _svc = new PlayerInfoService();
        /// <summary>
        /// Most recent load result; the chest map button and candidate selection read it, so it
        /// must hold the player currently on screen.
        /// </summary>
        private PlayerDetailsResult _last;
        /// <summary>
        /// Captured from the checkbox on each search so that a later candidate pick loads with the
        /// same squad setting.
        /// </summary>
        private bool _includeSquad;

        // Live search state
        private CancellationTokenSource? _suggestCts;
        /// <summary>
        /// Trimmed text the search actually uses; the text-changed handler updates it on every
        /// change, including the early-return paths, so it tracks the box even when no suggestions
        /// are fetched.
        /// </summary>
        private string _liveQuery = "";
        /// <summary>
        /// Guards HookSearchEventsOnce, because Loaded can fire more than once, for example after
        /// navigating back, and handlers must not be attached twice.
        /// </summary>
        private bool _autoHooked;
        /// <summary>
        /// Set when a dropdown pick writes the box text, so the resulting text change is skipped
        /// once instead of fetching suggestions again.
        /// </summary>
        private bool _suppressNextSuggest;
        /// <summary>
        /// Increments for each log load; a load compares its own number with this when it finishes
        /// so that only the newest one fills the grid.
        /// </summary>
        private int _logsLoadId;

        // Whitelist: was wir wirklich in der DB gefunden haben
        private HashSet<string> _lastSuggestions = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Named controls exist only after InitializeComponent, so ResetUi has to run after it.
        /// </summary>
        public PlayersView()
        {
            InitializeComponent();
            ResetUi();
        }

        /// <summary>
        /// Puts every panel back to its empty state; used at start-up and before showing a no-match
        /// or multiple-match outcome so nothing from the previous player remains.
        /// </summary>
        private void ResetUi()
        {
            HintText.Text = "Suche nach einem Spieler, um Profil, Squad und Assets zu sehen.";
            CandidatesCard.Visibility = Visibility.Collapsed;

            P_Name.Text = "";
            P_Upid.Text = "";
            P_SteamId.Text = "";
            P_Fame.Text = "";
            P_Kuna.Text = "0";
            P_Gold.Text = "0";
            P_Playtime.Text = "";
            P_OwnerUpids.Text = "";
            P_LastDeath.Text = "";

            // ✅ Bank Karten reset
            BankCardsHeadline.Text = "";
            // Counters are reset to "0" rather than empty so they read the same as a loaded player
            // with no cards.
            BC_Count.Text = "0";
            BC_Gold.Text = "0";
            BC_Classic.Text = "0";
            BC_Starter.Text = "0";
            BankCardsList.ItemsSource = null;
            BankCardsEmptyText.Visibility = Visibility.Collapsed;

            SquadHeadline.Text = "Kein Squad geladen.";
            SquadMembersGrid.ItemsSource = null;

            VehiclesTitle.Text = "Fahrzeuge";
            VehiclesGrid.ItemsSource = null;

            S_Kills.Text = "0";
            S_Deaths.Text = "0";
            S_KD.Text = "0.00";
            S_Minutes.Text = "0";
            StatsRawBox.Text = "";

            EquippedList.ItemsSource = null;
            ContainersTitle.Text = "Besitztümer / Container";
            ContainersList.ItemsSource = null;
            // Stays disabled until Render finds at least one owner UPID.
            ShowChestsOnMapBtn.IsEnabled = false;


            // Logs
            LogsTitle.Text = "Logs";
            LogsHint.Text = "";
            LogsStatusText.Text = "Noch kein Spieler geladen.";
            LogsGrid.ItemsSource = null;
        }

        /// <summary>
        /// Runs when the page is shown: hooks search events, focuses the box, and if a pending
        /// player name was handed over, fills the box with it and searches at once.
        /// </summary>
        private void PlayersView_Loaded(object sender, RoutedEventArgs e)
        {
            HookSearchEventsOnce();

            // Fokus für schnelles Tippen
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);

            // ✅ wenn von der Scoreboard-Page navigiert wurde
            var nav = SelectedPlayerNavigation.Consume();
            if (!string.IsNullOrWhiteSpace(nav))
            {
                _liveQuery = nav.Trim();
                SearchBox.Text = _liveQuery;
                // Keeps the suggestion dropdown from opening over the page while the handed-over
                // search starts.
                SearchBox.IsDropDownOpen = false;

                // Suche automatisch starten
                Search_Click(SearchBtn, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Wires the live-search behaviour of the combo box: pick handling, debounced suggestions,
        /// and Enter to search.
        /// </summary>
        private void HookSearchEventsOnce()
        {
            if (_autoHooked) return;
            _autoHooked = true;

            // Auswahl aus Dropdown => Text setzen, Dropdown schließen
            SearchBox.SelectionChanged += (_, __) =>
            {
                // Items are the name strings returned by SuggestNames, so a non-string or blank
                // selection is ignored.
                var sel = SearchBox.SelectedItem as string;
                if (!string.IsNullOrWhiteSpace(sel))
                {
                    sel = sel.Trim();


                    _liveQuery = sel;
                    SearchBox.Text = sel;

                    // Writing Text raises a text change; the flag makes the suggestion handler
                    // skip exactly that one change.
                    _suppressNextSuggest = true;
                    SearchBox.IsDropDownOpen = false;
                }
            };


            // Falls Dropdown nach Auswahl unten aufgeht
            SearchBox.DropDownClosed += (_, __) =>
            {
                // Closing the dropdown with an item still selected can also produce a text change,
                // so that change is skipped too.
                if (SearchBox.SelectedItem is not null)
                    _suppressNextSuggest = true;
            };
            // Autocomplete nur aus DB + nur wenn es etwas gibt
            SearchBox.AddHandler(TextBoxBase.TextChangedEvent,
    new TextChangedEventHandler(async (s, e) =>
    {
        // Registered with handledEventsToo so it still fires when the combo box's inner TextBox
        // marks the event handled; the sender is then the combo box and the text is read from the
        // original TextBox.
        var tb = e.OriginalSource as TextBox;
        var q = (tb?.Text ?? SearchBox.Text ?? "").Trim();

        // Wenn Text exakt dem ausgewählten Item entspricht => NICHT öffnen
        var selected = SearchBox.SelectedItem as string;
        // Text that equals the selected item came from a pick, so the query is updated without
        // reopening the dropdown.
        if (selected != null && string.Equals(selected.Trim(), q, StringComparison.OrdinalIgnoreCase))
        {
            _liveQuery = q;
            return;
        }

        if (_suppressNextSuggest)
        {
            _suppressNextSuggest = false;
            _liveQuery = q;
            return;
        }


        // ✅ Ganz wichtig: WENN der Text genau einem DB-Vorschlag entspricht,
        // --> NICHT erneut aufklappen / NICht neu suchen
        if (_lastSuggestions.Contains(q))
        {
            _liveQuery = q;
            SearchBox.IsDropDownOpen = false;
            return;
        }

        // From here on a real edit is assumed: the previous suggestion fetch is cancelled and a
        // fresh token is used, so only the latest keystroke can fill the list.
        _liveQuery = q;

        _suggestCts?.Cancel();
        _suggestCts = new CancellationTokenSource();
        var token = _suggestCts.Token;

        // One character or less clears and closes the list without a database call, e.g. "a"
        // fetches nothing while "ab" does.
        if (q.Length < 2)
        {
            SearchBox.IsDropDownOpen = false;
            SearchBox.ItemsSource = null;
            return;
        }

        try
        {
            // A 120 ms pause acts as debounce; a further keystroke inside that window cancels the
            // token and Task.Delay throws, ending this run.
            await Task.Delay(120, token);

            // Up to 20 names are fetched on a worker thread; the token check afterwards drops a
            // result that finished after a newer keystroke.
            var list = await Task.Run(() => _svc.SuggestNames(q, 20), token);
            if (token.IsCancellationRequested) return;

            SearchBox.ItemsSource = list;
            // Remembered so that when the box later holds exactly one of these names the handler
            // closes the dropdown instead of searching again.
            _lastSuggestions = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);

            // neu öffnen (wenn vorher zu bleiben)
            SearchBox.IsDropDownOpen = false;
            // Closing before reopening makes the popup refresh for the new items; an empty list
            // leaves it closed.
            SearchBox.IsDropDownOpen = list.Count > 0;
        }
        catch (TaskCanceledException)
        {
            // ignorieren
        }
        catch
        {
            // Any other failure just closes the dropdown; suggestions are optional and errors are
            // not shown.
            SearchBox.IsDropDownOpen = false;
        }
    }),
    true);


            // Enter im TextBox => Dropdown zu + Suchen
            SearchBox.AddHandler(KeyDownEvent, new KeyEventHandler((s, e) =>
            {
                // Also registered with handledEventsToo, since the combo box may handle Enter
                // itself; marking it handled stops further processing after the search starts.
                if (e.Key != Key.Enter) return;

                e.Handled = true;
                SearchBox.IsDropDownOpen = false;
                Search_Click(SearchBtn, new RoutedEventArgs());
            }), true);

        }

        /// <summary>
        /// Prefers the tracked query and only falls back to the raw box text when that is empty,
        /// e.g. before any text change was seen.
        /// </summary>
        private string GetSearchQuery()
        {
            var fromTracked = (_liveQuery ?? "").Trim();
            if (fromTracked.Length > 0) return fromTracked;

            // Fallback
            return (SearchBox.Text ?? "").Trim();
        }

        /// <summary>
        /// Main search: validates the query, shows the overlay, loads on a worker thread and
        /// dispatches on the result's Reason string.
        /// </summary>
        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            _includeSquad = IncludeSquadCheck.IsChecked == true;

            var q = GetSearchQuery();
            if (q == "")
            {
                StyledMessageBox.Show(Window.GetWindow(this), "Bitte Spielername eingeben.", "Hinweis"); 
                return;
            }

            try
            {
                // ✅ Overlay an (Suche + Squad + Fahrzeuge + Stats…)
                SetBusy(true, "Spieler wird geladen…", "Datenbank-Abfrage läuft…");

                // On success the overlay is not hidden here; Render starts the log load, whose
                // finally step turns it off.
                var res = await Task.Run(() => _svc.LoadByName(q, _includeSquad));

                _last = res;


                // Ergebnis je nach Reason rendern
                if (res.Reason == "no_match")
                {
                    // Each early outcome hides the overlay itself because Render, and with it the
                    // log load, is not reached.
                    SetBusy(false);
                    ResetUi();
                    HintText.Text = "Kein Treffer für: " + q;
                    return;
                }

                if (res.Reason == "multiple")
                {
                    SetBusy(false);
                    ResetUi();
                    CandidatesCard.Visibility = Visibility.Visible;
                    CandidatesGrid.ItemsSource = res.Candidates;
                    HintText.Text = "Mehrere Treffer für: " + q;
                    return;
                }

                Render(res);
            }
            catch (Exception ex)
            {
                SetBusy(false);
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the chosen candidate by UPID on the UI thread, passing the original search text,
        /// or the candidate name if none, as the query.
        /// </summary>
        private void CandidatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CandidatesGrid.SelectedItem is not PlayerCandidate c) return;

            try
            {
                var res = _svc.LoadByUpid(c.Upid, _last?.Query ?? c.Name, _includeSquad);
                _last = res;
                CandidatesCard.Visibility = Visibility.Collapsed;
                Render(res);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the chest map for the loaded player, querying chests for all owner UPIDs or, when
        /// there are none, the profile's own UPID.
        /// </summary>
        private void ShowChestsOnMap_Click(object sender, RoutedEventArgs e)
        {
            if (_last?.Profile == null)
            {
                MessageBox.Show("Bitte zuerst einen Spieler laden.");
                return;
            }

            try
            {
                var upids = (_last.OwnerUpids != null && _last.OwnerUpids.Count > 0)
                    ? _last.OwnerUpids
                    : new List<int> { _last.Profile.Upid };

                // An empty result shows a hint that chests may belong to a squad member and that
                // including the squad may help.
                var chests = _svc.LoadPlayerChests(upids);

                if (chests.Count == 0)
                {
                    StyledMessageBox.Show(Window.GetWindow(this),
                        "Keine Kisten gefunden.\n\nEventuell Squadmember? Bitte Squadeinbeziehen anwählen",
                        "Hinweis");
                    return;
                }

                var w = new ChestMapWindow(chests)
                {
                    Owner = Window.GetWindow(this)
                };
                w.Show();
            }
            catch (Exception ex)
            {
                StyledMessageBox.Show(Window.GetWindow(this), ex.Message, "Fehler");
            }
        }

        /// <summary>
        /// Parses an ISO timestamp with its offset and shows it in the Windows "W. Europe Standard
        /// Time" zone; a UTC time of 12:00 shows as 13:00 in winter and 14:00 in summer.
        /// </summary>
        private static string FormatIsoUtcToBerlin(string iso)
        {
            iso = (iso ?? "").Trim();
            if (string.IsNullOrWhiteSpace(iso)) return "Nie / Unbekannt";

            try
            {
                var dto = DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture);
                var berlin = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
                var local = TimeZoneInfo.ConvertTime(dto, berlin);
                return local.ToString("dd.MM.yyyy HH:mm:ss");
            }
            catch
            {
                // Unparseable text and an unknown zone id both end here, showing the same label as
                // an empty value.
                return "Nie / Unbekannt";
            }
        }

        /// <summary>
        /// Fills all panels from a resolved result; it expects Profile, OwnerUpids, Vehicles and
        /// Containers to be set.
        /// </summary>
        private void Render(PlayerDetailsResult res)
        {
            CandidatesCard.Visibility = Visibility.Collapsed;

            var p = res.Profile;
            HintText.Text = "Spieler geladen: " + p.Name;

            P_Name.Text = p.Name;
            P_Upid.Text = p.Upid.ToString();
            P_SteamId.Text = p.SteamId;
            P_Fame.Text = p.FamePoints.ToString("0.00", CultureInfo.InvariantCulture);

            // Fixed German culture gives dot thousands separators regardless of system settings,
            // e.g. 1234567 shows as "1.234.567".
            P_Kuna.Text = p.Scummies.ToString("N0", CultureInfo.GetCultureInfo("de-DE"));
            P_Gold.Text = p.Gold.ToString("N0", CultureInfo.GetCultureInfo("de-DE"));

            P_Playtime.Text = p.PlayTime.ToString();
            P_OwnerUpids.Text = string.Join(",", res.OwnerUpids);
            P_LastDeath.Text = FormatIsoUtcToBerlin(res.LastDeathIso);

            EquippedList.ItemsSource =
                (res.EquippedItems != null && res.EquippedItems.Count > 0)
                ? res.EquippedItems
                : null;

            // Stored again because candidate selection reaches Render directly, not only through
            // Search_Click.
            _last = res;

            // ------------------------------
            // ✅ Bank Karten (verloren)
            // ------------------------------
            var cards = res.BankCards ?? new List<BankCardInfo>();

            // Card types are matched case-insensitively after trimming; any other type counts
            // toward the total only.
            int cGold = 0, cClassic = 0, cStarter = 0;
            foreach (var c in cards)
            {
                var t = (c.CardType ?? "").Trim();
                if (t.Equals("Gold", StringComparison.OrdinalIgnoreCase)) cGold++;
                else if (t.Equals("Classic", StringComparison.OrdinalIgnoreCase)) cClassic++;
                else if (t.Equals("Starter", StringComparison.OrdinalIgnoreCase)) cStarter++;
            }

            BC_Count.Text = cards.Count.ToString();
            BC_Gold.Text = cGold.ToString();
            BC_Classic.Text = cClassic.ToString();
            BC_Starter.Text = cStarter.ToString();

            // ‚lost‘ = Karte hat eine Weltposition ungleich 0
            static bool IsLost(BankCardInfo c)
            {
                // A card with any coordinate missing counts as not lost; otherwise one coordinate
                // beyond 0.0001 in absolute value is enough, e.g. (0, 0, 0.5) is lost.
                if (!c.X.HasValue || !c.Y.HasValue || !c.Z.HasValue) return false;
                return Math.Abs(c.X.Value) > 0.0001
                    || Math.Abs(c.Y.Value) > 0.0001
                    || Math.Abs(c.Z.Value) > 0.0001;
            }

            // Position text is shown only for lost cards and keeps at most two decimals, e.g.
            // 12.345 prints as 12.35.
            static string FmtPos(BankCardInfo c)
            {
                if (!IsLost(c)) return "";
                return $"Pos: {c.X:0.##} / {c.Y:0.##} / {c.Z:0.##}";
            }

            // Picks the most specific available holder description: owner name with class and
            // UPID, then class alone, then a positive parent entity id, else empty.
            static string FmtParent(BankCardInfo c)
            {
                if (!string.IsNullOrWhiteSpace(c.HolderOwnerName))
                    return $"Holder: {c.HolderClass} · Owner: {c.HolderOwnerName} (UPID {c.HolderOwnerUpid})";

                if (!string.IsNullOrWhiteSpace(c.HolderClass))
                    return "Holder: " + c.HolderClass;

                if (c.ParentEntityId is > 0)
                    return $"Parent: {c.ParentEntityId}";

                return "";
            }

            var lostCount = cards.Count(IsLost);
            BankCardsHeadline.Text = lostCount > 0 ? $"Verloren: {lostCount}" : "";

            if (cards.Count == 0)
            {
                BankCardsList.ItemsSource = null;
                BankCardsEmptyText.Visibility = Visibility.Visible;
            }
            else
            {
                BankCardsEmptyText.Visibility = Visibility.Collapsed;

                // Lost cards sort first, then by card type ignoring case, then by bank account id.
                var ordered = cards
                    .OrderByDescending(c => IsLost(c))
                    .ThenBy(c => c.CardType ?? "", StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => c.BankAccountId)
                    .Select(c => new BankCardRow
                    {
                        BankAccountId = c.BankAccountId,
                        CardType = string.IsNullOrWhiteSpace(c.CardType) ? "Unknown" : c.CardType,
                        CardEntityId = c.CardEntityId,
                        LocationText = FmtPos(c),
                        ParentText = FmtParent(c),
                    })
        .ToList(); // <-- WICHTIG: macht aus dem IEnumerable eine snapshot-Liste

                BankCardsList.ItemsSource = ordered;
            }

            // --- Logs nachladen ---
            LoadLogsForCurrentPlayerAsync(p.Name, p.SteamId);

            // Squad
            if (res.Squad == null)
            {
                SquadHeadline.Text = "Kein Squad gefunden.";
                SquadMembersGrid.ItemsSource = null;
            }
            else
            {
                SquadHeadline.Text = $"{res.Squad.Name} · Mitglieder: {res.Squad.Count} · Fame gesamt: {res.Squad.Fame}";
                SquadMembersGrid.ItemsSource = res.Squad.Members;
            }


            // The count in the title comes straight from the list, so Vehicles must not be null
            // here.
            VehiclesTitle.Text = $"Fahrzeuge ({res.Vehicles.Count})";
            VehiclesGrid.ItemsSource = res.Vehicles;


            ContainersTitle.Text = $"Besitztümer / Container ({res.Containers.Count})";
            ContainersList.ItemsSource = res.Containers;
            // Button enablement follows OwnerUpids, although ShowChestsOnMap_Click itself can fall
            // back to the profile UPID.
            ShowChestsOnMapBtn.IsEnabled = (res.OwnerUpids?.Count ?? 0) > 0;

            // Stats
            var s = res.SurvivalStats;
            // No stats means zeros and an empty raw view; returning here is safe because
            // everything else is already filled.
            if (s == null)
            {
                S_Kills.Text = "0";
                S_Deaths.Text = "0";
                S_KD.Text = "0.00";
                S_Minutes.Text = "0";
                StatsRawBox.Text = "";
                return;
            }

            int kills = TryInt(s, "kills");
            int deaths = TryInt(s, "deaths");
            int minutes = TryInt(s, "minutes_survived");
            // Kills divided by deaths, or the kills count itself when deaths is 0: 7 kills and 2
            // deaths give 3.50, 5 kills and 0 deaths give 5.00.
            double kd = deaths > 0 ? (double)kills / deaths : kills;

            S_Kills.Text = kills.ToString();
            S_Deaths.Text = deaths.ToString();
            S_KD.Text = kd.ToString("0.00");
            S_Minutes.Text = minutes.ToString();

            // Indented JSON of the whole stats dictionary so fields without their own label can
            // still be read.
            StatsRawBox.Text = JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Case-insensitive lookup of the first matching key; the value's text must parse as an
        /// int, so 12 gives 12 while "12.5", null or a missing key give 0.
        /// </summary>
        private static int TryInt(Dictionary<string, object> dict, string key)
        {
            foreach (var kv in dict)
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    if (kv.Value == null) return 0;
                    if (int.TryParse(kv.Value.ToString(), out var n)) return n;
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Loads up to 4000 log rows for the player by name and Steam id on a worker thread and
        /// fills the log grid.
        /// </summary>
        private async void LoadLogsForCurrentPlayerAsync(string playerName, string steamId)
        {
            // Only the newest load may fill the grid and end the overlay.
            int loadId = ++_logsLoadId;
            // Shows the overlay again with a log-specific message, replacing the one Search_Click
            // set.
            SetBusy(true, "Spieler wird geladen…", "Logs werden durchsucht…");
            LogsStatusText.Text = "Logs werden geladen…";
            LogsGrid.ItemsSource = null;
            LogsTitle.Text = "Logs";
            LogsHint.Text = "";
            try
            {
                var rows = await Task.Run(() => _svc.LoadPlayerLogs(playerName, steamId, 4000));
                // A newer load has started since this one, so its rows are dropped and the newer
                // load owns the grid.
                if (loadId != _logsLoadId) return;

                LogsGrid.ItemsSource = rows;
                LogsTitle.Text = $"Logs ({rows.Count})";
                LogsStatusText.Text = rows.Count == 0 ? "Keine Log-Einträge für diesen Spieler gefunden." : "Sortiert nach Datum (über alle Dateien).";
            }
            catch (Exception ex)
            {
                LogsStatusText.Text = "Fehler beim Laden der Logs.";
                StyledMessageBox.Show(Window.GetWindow(this), ex.Message, "Fehler");
            }
            finally
            {
                // Only the newest load hides the overlay, so an older load finishing first cannot
                // hide it while a newer one is still running.
                if (loadId == _logsLoadId) SetBusy(false);
            }
        }

        /// <summary>
        /// Toggles the loading overlay and its texts; while on, the search button and squad
        /// checkbox are disabled so no second search can be started from them.
        /// </summary>
        private void SetBusy(bool on, string title = "Bitte warten…", string text = "")
        {
            PlayerLoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            PlayerBusyTitle.Text = title;
            PlayerBusyText.Text = text;

            // Buttons/Checkbox sperren während Laden
            IncludeSquadCheck.IsEnabled = !on;
            SearchBtn.IsEnabled = !on;
        }
        /// <summary>
        /// Button Tag carries the VehicleInfo of its row; the item tree is loaded synchronously and
        /// shown in its own window.
        /// </summary>
        private void VehicleItems_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not VehicleInfo v) return;

            try
            {
                SetBusy(true, "Fahrzeug wird geladen…", "Items werden gesammelt…");

                // The overlay is hidden by the finally step on every path, including the early
                // empty return.
                var containers = _svc.LoadVehicleItemsTree(v.VehicleEntityId);

                if (containers.Count == 0)
                {
                    SetBusy(false);
                    StyledMessageBox.Show(Window.GetWindow(this),
                        "Keine Items im Fahrzeug gefunden (oder nicht lesbar).",
                        "Hinweis");
                    return;
                }

                var w = new VehicleItemsWindow(v.VehicleName, v.VehicleEntityId, containers)
                {
                    Owner = Window.GetWindow(this)
                };
                w.Show();
            }
            catch (Exception ex)
            {
                StyledMessageBox.Show(Window.GetWindow(this), ex.Message, "Fehler");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Flat, read-only row for the bank card list with text already formatted, so the binding
        /// needs no converters.
        /// </summary>
        private sealed class BankCardRow
        {
            public long BankAccountId { get; init; }
            public long? CardEntityId { get; init; }
            public string CardType { get; init; } = "";
            public string LocationText { get; init; } = "";
            public string ParentText { get; init; } = "";
        }
    }
}
