/*
 * Lists all players in a filterable grid and marks as online those whose SteamId appears in the
 * newest cached log. Reload replaces _rows, sets the online flags, sorts the rows and wraps them
 * in a collection view whose filter reads SearchBox. A right-click selects the row under the
 * cursor, and the selected player's name is passed on for navigation to PlayersView.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using ScumDBTool.Models;
using ScumDBTool.Services;

namespace ScumDBTool.Views
{
    public partial class PlayersListView : Page
    {
        private readonly PlayerListService _svc;

        private System.ComponentModel.ICollectionView? _view;
        private List<PlayerListRow> _rows = new();
        private readonly OnlinePlayersService _onlineSvc = new();

        public PlayersListView()
        {
            InitializeComponent();

            // ✅ PlayerListService erwartet ZoneQueryService im Konstruktor
            var zq = new ZoneQueryService(new ScumDbService());
            _svc = new PlayerListService(zq);

            Loaded += (_, __) => Reload();
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void Reload()
        {
            try
            {
                _rows = _svc.LoadAllPlayers(50000);

                var logsDir = Path.Combine(AppPaths.CacheDir, "Logs");
                var online = _onlineSvc.GetOnlineSteamIdsFromNewestLog(logsDir);

                for (int i = 0; i < _rows.Count; i++)
                {
                    // SteamIds are trimmed before the lookup, and a null or blank id is never
                    // marked online.
                    var sid = (_rows[i].SteamId ?? "").Trim();
                    _rows[i].IsOnline = sid.Length > 0 && online.Contains(sid);
                }

                // Sorting by a bool in descending order puts online players first, and each group
                // is ordered by Name.
                _rows = _rows
                    .OrderByDescending(r => r.IsOnline)
                    .ThenBy(r => r.Name)
                    .ToList();

                // Each reload gets the default view of a new list, so the filter has to be
                // attached again.
                _view = CollectionViewSource.GetDefaultView(_rows);
                _view.Filter = FilterRow;
                GridPlayers.ItemsSource = _view;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "PlayersList", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool FilterRow(object obj)
        {
            if (obj is not PlayerListRow r) return false;

            var s = (SearchBox.Text ?? "").Trim();
            if (s.Length == 0) return true;

            s = s.ToLowerInvariant();
            // The fields are joined with spaces, so "bob 7656" can match a Name ending in "bob"
            // followed by a SteamId starting with 7656.
            return $"{r.Name} {r.SteamId} {r.SquadName} {r.BaseZone} {r.Upid}".ToLowerInvariant().Contains(s);
        }

        private void GridPlayers_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dep = (DependencyObject)e.OriginalSource;
            // The click usually lands on an inner cell element, so this climbs the visual tree to
            // the owning DataGridRow. A click outside any row leaves the selection unchanged.
            while (dep != null && dep is not DataGridRow)
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);

            if (dep is DataGridRow row)
                GridPlayers.SelectedItem = row.Item;
        }

        private void OpenPlayerInfo_Click(object sender, RoutedEventArgs e)
        {
            if (GridPlayers.SelectedItem is not PlayerListRow r) return;

            var name = (r.Name ?? "").Trim();
            // The trimmed name is the only context handed to PlayersView, so a row without a name
            // does nothing.
            if (name.Length == 0) return;

            // ✅ Navigation-Context setzen
            SelectedPlayerNavigation.Set(name);

            // ✅ In PlayersView springen (NavigationFrame im MainWindow)
            NavigationService?.Navigate(new PlayersView());
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // _view is null until the first successful Reload, so typing before then does nothing.
            _view?.Refresh();
        }
    }
}
