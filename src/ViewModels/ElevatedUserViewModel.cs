/*
 * Drives a workflow for editing the elevated_user table of a SCUM.db copy. InitializeAsync runs a
 * preflight check, downloads the database into a temp file, loads the table into a DataView and
 * then unlocks editing. AddSteamId validates an ID, inserts it through the service and reloads the
 * view. SaveAndExport copies the edited file to the Downloads folder for manual upload. Every
 * service call works on the same LocalDbPath file, and CanEdit, which becomes true only after a
 * successful initialization, gates both editing commands.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Data;
using ScumDBTool.Services;
using ScumDBTool.Helpers;

namespace ScumDBTool.ViewModels
{
    public sealed class ElevatedUserViewModel : INotifyPropertyChanged
    {
        private readonly ElevatedUserService _svc;

        /// <summary>
        /// Fixed per instance, so the download, reads, inserts and export all touch the same file
        /// under the user's temp folder.
        /// </summary>
        public string LocalDbPath { get; } =
            Path.Combine(Path.GetTempPath(), "ScumDBTool", "SCUM_edit.db");

        private bool _canEdit = false;
        private System.Data.DataView? _elevatedUsers;
        private string _status = "Bereit.";
        private string _newSteamId = "";

        public ElevatedUserViewModel(ElevatedUserService svc)
        {
            _svc = svc;

            InitializeCommand = new AsyncRelayCommand(InitializeAsync, null);
            // Both predicates read CanEdit or NewSteamId, whose setters call RaiseCanExec so the
            // bound buttons query them again.
            AddSteamIdCommand = new RelayCommand(AddSteamId, () => CanEdit && !string.IsNullOrWhiteSpace(NewSteamId));
            SaveAndExportCommand = new RelayCommand(SaveAndExport, () => CanEdit && File.Exists(LocalDbPath));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        public bool CanEdit
        {
            get => _canEdit;
            set { _canEdit = value; OnPropertyChanged(nameof(CanEdit)); RaiseCanExec(); }
        }

        public string NewSteamId
        {
            get => _newSteamId;
            set { _newSteamId = value; OnPropertyChanged(nameof(NewSteamId)); RaiseCanExec(); }
        }

        public System.Data.DataView? ElevatedUsers
        {
            get => _elevatedUsers;
            set { _elevatedUsers = value; OnPropertyChanged(nameof(ElevatedUsers)); }
        }

        public AsyncRelayCommand InitializeCommand { get; }
        public RelayCommand AddSteamIdCommand { get; }
        public RelayCommand SaveAndExportCommand { get; }

        public async Task InitializeAsync()
        {
            try
            {
                // Disabling first keeps the edit commands off while a new run of the
                // initialization is still working on the file.
                CanEdit = false;
                Status = "🔎 Prüfe Serverstatus (WAL/SHM) & Backup…";

                var check = await _svc.PreflightAsync();
                Status = check.Message;
                if (!check.Ok)
                {
                    // Clearing the view keeps rows from an earlier download off screen when the
                    // preflight fails this time.
                    ElevatedUsers = null;
                    return;
                }

                Status = "⬇\uFE0F Lade SCUM.db vom FTP…";
                await _svc.DownloadScumDbAsync(LocalDbPath);

                Status = "📖 Lade elevated_user…";
                ElevatedUsers = _svc.LoadElevatedUsers(LocalDbPath);

                // Reached only when preflight, download and load all succeeded; any exception goes
                // to the catch and leaves editing off.
                CanEdit = true;
                Status = "✅ Bereit. Du kannst SteamIDs hinzufügen und anschließend exportieren.";
            }
            catch (Exception ex)
            {
                CanEdit = false;
                Status = "❌ Fehler: " + ex.Message;
            }
        }

        private void AddSteamId()
        {
            try
            {
                var s = (NewSteamId ?? "").Trim();
                // Accepts trimmed input of 15 to 20 characters that parses as ulong: a 17-digit
                // number passes, while "12ab" or a 21-digit string is rejected with a message and
                // nothing is inserted.
                if (s.Length < 15 || s.Length > 20 || ulong.TryParse(s, out _) == false)
                {
                    MessageBox.Show("Ungültige SteamID. Bitte nur numerisch (typisch 17-stellig).");
                    return;
                }

                _svc.InsertElevatedUser(LocalDbPath, s);
                // Reloading after the insert replaces the DataView, so the grid shows the table as
                // it now is in the file.
                ElevatedUsers = _svc.LoadElevatedUsers(LocalDbPath);
                // Clearing the input also disables AddSteamIdCommand through the setter until a
                // new ID is typed.
                NewSteamId = "";
                Status = "✅ SteamID hinzugefügt (oder war bereits vorhanden).";
            }
            catch (Exception ex)
            {
                Status = "❌ Fehler beim Einfügen: " + ex.Message;
            }
        }

        private void SaveAndExport()
        {
            try
            {
                var exported = _svc.ExportToDownloads(LocalDbPath);
                Status = "✅ Export fertig: " + exported + " (manuell hochladen)";
                MessageBox.Show("SCUM.db wurde in deinen Downloads-Ordner kopiert.\nBitte nun manuell hochladen.");
            }
            catch (Exception ex)
            {
                Status = "❌ Export fehlgeschlagen: " + ex.Message;
            }
        }

        private void RaiseCanExec()
        {
            AddSteamIdCommand.RaiseCanExecuteChanged();
            SaveAndExportCommand.RaiseCanExecuteChanged();
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
