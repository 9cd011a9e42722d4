/*
 * Holds plain data carriers for vehicles, containers, chests, player lookups and update metadata,
 * plus a view model that filters an in-memory vehicle list for a WPF view. The view model never
 * changes the list it is given; each ApplyFilters call rebuilds the observable Vehicles collection
 * from the type selection, the empty-only flag and the free-text query. The type dropdown is built
 * once in the constructor, before Reset, because Reset picks its first entry as the default
 * selection. The copy commands put the selected vehicle's entity id, or a command line built from
 * it, on the clipboard and echo it in StatusText.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ScumDBTool.Helpers;

namespace ScumDBTool.Models
{
    /// <summary>
    /// Nullable X, Y and Z let a vehicle be listed without a known position.
    /// </summary>
    public record VehicleInfo(
        string VehicleName,
        string VehicleAssetId,
        string VehicleEntityId,
        int OwnerUpid,
        string OwnerName,
        string LastAccess,
        double? X,               
        double? Y,               
        double? Z);



    /// <summary>
    /// Eine Zeile der Fahrzeugliste (ScumVehicleService.ListAllVehicles). Koordinaten fehlen, wenn kein entity-Eintrag existiert.
    /// </summary>
    public sealed class VehicleRow
    {
        public string VehicleAssetId { get; set; } = "";
        public long VehicleEntityId { get; set; }
        public string VehicleName { get; set; } = "";
        public int? OwnerUserProfileId { get; set; }
        public string? OwnerName { get; set; }
        /// <summary>
        /// Read by the OnlyEmpty filter in VehiclesDetailListViewModel.ApplyFilters.
        /// </summary>
        public bool IsEmpty { get; set; }
        public string LastAccess { get; set; } = "";
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }
    }

    public record VehicleContainerInfo(
        long ContainerEntityId,   // <- wichtig: Entity-ID
        string ContainerName,
        List<ContainerItem> Items);

    public record ContainerItem(string Class, int Count);
    public record ContainerInfo(
        int ElementId,              // element.id
        string Asset,               // element.asset
        int OwnerUpid,              // element_owner.user_profile_id
        int ContainerEntityId,      // object_properties.object_id
        string ContainerName,       // last seen owner_name
        List<ContainerItem> Items   // inventory_item.class_name × alive
    );

    /// <summary>
    /// Every list property starts as an empty list, so callers can iterate without null checks
    /// unless a caller sets one to null; Profile, Squad and SurvivalStats start as null.
    /// </summary>
    public class PlayerDetailsResult
    {
        public string Query { get; init; } = "";
        public string Reason { get; init; } = "ok";
        public List<PlayerCandidate> Candidates { get; init; } = new();

        public PlayerProfile? Profile { get; init; }
        public List<int> OwnerUpids { get; init; } = new();

        public string LastDeathIso { get; set; } = "";
        public List<ContainerItem> EquippedItems { get; set; } = new();

        public List<VehicleInfo> Vehicles { get; init; } = new();

        // Inventar-Container (vereinheitlicht)
        public List<ContainerInfo> Containers { get; init; } = new();
        public List<BankAccountInfo> BankAccounts { get; init; } = new();
        public List<BankCardInfo> BankCards { get; init; } = new();
        public SquadInfo? Squad { get; init; }
        public Dictionary<string, object>? SurvivalStats { get; init; }

    }
    public class ChestLocation
    {
        public int BaseId { get; set; }
        public long ChestId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public string Asset { get; set; } = "";
        public int OwnerUpid { get; set; }
        public string OwnerName { get; set; } = "";
        public int ElementOwnerUpid { get; set; }
        public string ElementOwnerName { get; set; } = "";
        public string ChestName { get; set; } = "";
    }
    public sealed class UpdateInfo
    {

        public string version { get; set; }

        public string downloadUrl { get; set; }

        public string patchNotesUrl { get; set; }

        public bool mandatory { get; set; }

        public string sha256 { get; set; }
    }

    public static class VehicleCatalog
    {
        // Fallback-Liste der Fahrzeug-Classnames
        public static readonly string[] DefaultClassNames = new[]
        {
            "BPC_Cruiser",
            "BPC_Barba",
            "BPC_MountainBike",
            "BPC_Dirtbike",
            "BPC_WolfsWagen",
            "BPC_Rager",
            "BPC_Laika",
            "BPC_SidecarBike",
            "BPC_Tractor",
            "BPC_Dinghy",
            "BPC_Kinglet_Duster",
            "BPC_Kinglet_Mariner",
            "BP_WheelBarrow_Improvised",
            "BPC_RIS",
            "BPC_CityBike",
            "BPC_BigRaft",
            "BP_WheelBarrow_Metal"
        };
    }

    public sealed class VehiclesDetailListViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Unfiltered source for every filter pass; it is kept as given and never changed, so
        /// repeated filtering always starts from the full set.
        /// </summary>
        private readonly List<VehicleRow> _all;

        /// <summary>
        /// These setters only raise PropertyChanged and do not re-filter; the list changes only
        /// when ApplyFiltersCommand runs or Reset is called.
        /// </summary>
        public string SelectedVehicleType { get => _selectedVehicleType; set { _selectedVehicleType = value; OnPropertyChanged(); } }
        public string Query { get => _query; set { _query = value; OnPropertyChanged(); } }
        public bool OnlyEmpty { get => _onlyEmpty; set { _onlyEmpty = value; OnPropertyChanged(); } }

        public VehicleRow? SelectedVehicle { get => _selectedVehicle; set { _selectedVehicle = value; OnPropertyChanged(); } }

        public int FilteredCount { get => _filteredCount; set { _filteredCount = value; OnPropertyChanged(); } }
        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }

        public ObservableCollection<VehicleRow> Vehicles { get; } = new();
        public ObservableCollection<string> VehicleTypes { get; } = new();

        public ICommand ApplyFiltersCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand CopyEntityIdCommand { get; }
        public ICommand CopyDestroyCmdCommand { get; }

        private string _selectedVehicleType = "";
        private string _query = "";
        private bool _onlyEmpty;
        private VehicleRow? _selectedVehicle;
        private int _filteredCount;
        private string _statusText = "";

        public VehiclesDetailListViewModel(List<VehicleRow> vehicles)
        {
            // A null argument becomes an empty list, so the LINQ in BuildTypeDropdown and
            // _all.Count in the status text do not throw.
            _all = vehicles ?? new List<VehicleRow>();

            ApplyFiltersCommand = new RelayCommand(_ => ApplyFilters(), null);
            ResetCommand = new RelayCommand(_ => Reset(), null);
            CopyEntityIdCommand = new RelayCommand(_ => CopyEntityId(), _ => SelectedVehicle != null);
            CopyDestroyCmdCommand = new RelayCommand(_ => CopyDestroyCmd(), _ => SelectedVehicle != null);

            // Must run before Reset, which selects VehicleTypes' first entry, the pseudo-item
            // added here.
            BuildTypeDropdown();
            Reset();

            StatusText = $"Fahrzeuge geladen: {_all.Count} (aus lokaler/FTP DB).";
        }

        private void BuildTypeDropdown()
        {
            VehicleTypes.Clear();

            // Null names fall into the "" group, and names are sorted case-insensitively; for
            // example, three BPC_Rager and two BPC_Laika give "Alle Fahrzeuge (5)", "BPC_Laika —
            // 2", "BPC_Rager — 3".
            var groups = _all
                .GroupBy(v => v.VehicleName ?? "")
                .Select(g => new { Name = g.Key, Count = g.Count() })
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Sums the group counts, which equals _all.Count because every row lands in exactly
            // one group.
            var total = groups.Sum(x => x.Count);

            // pseudo-item
            VehicleTypes.Add($"Alle Fahrzeuge ({total})");

            foreach (var x in groups)
                VehicleTypes.Add($"{x.Name} — {x.Count}");
        }

        public void ApplyFilters()
        {
            IEnumerable<VehicleRow> f = _all;

            // Type filter: "BPC_X — 22" -> "BPC_X"
            var typeName = ExtractTypeName(SelectedVehicleType);
            // The pseudo-item and an empty selection both skip the type filter, so every type
            // stays in the result.
            if (!string.IsNullOrWhiteSpace(typeName) &&
                !typeName.StartsWith("Alle Fahrzeuge", StringComparison.OrdinalIgnoreCase))
            {
                // Compares with the name cut out of the dropdown text, ignoring case, so the
                // displayed count suffix never takes part.
                f = f.Where(v => string.Equals(v.VehicleName, typeName, StringComparison.OrdinalIgnoreCase));
            }

            if (OnlyEmpty)
                f = f.Where(v => v.IsEmpty);

            // The query is trimmed and lowercased once here; each row's text is lowercased below,
            // so matching ignores case.
            var q = (Query ?? "").Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Builds one search text per row from name, asset id, entity id, owner name and
                // owner profile id, with null values giving empty text; query "12" matches entity
                // id 4123 as well as profile id 12.
                f = f.Where(v =>
                    $"{v.VehicleName} {v.VehicleAssetId} {v.VehicleEntityId} {v.OwnerName} {v.OwnerUserProfileId}"
                        .ToLowerInvariant().Contains(q));
            }

            // Clearing and re-adding keeps the same collection instance the view is bound to;
            // FilteredCount is then read from the refilled collection.
            Vehicles.Clear();
            foreach (var x in f) Vehicles.Add(x);
            FilteredCount = Vehicles.Count;
        }

        private void Reset()
        {
            // The fallback text only applies if the dropdown is empty, which cannot happen after
            // BuildTypeDropdown has added its pseudo-item.
            SelectedVehicleType = VehicleTypes.FirstOrDefault() ?? "Alle Fahrzeuge (0)";
            Query = "";
            OnlyEmpty = false;
            ApplyFilters();
        }

        private void CopyEntityId()
        {
            // The command's can-execute check tests the same condition; this guard also covers a
            // direct call.
            if (SelectedVehicle == null) return;
            System.Windows.Clipboard.SetText(SelectedVehicle.VehicleEntityId.ToString());
            StatusText = $"Kopiert: {SelectedVehicle.VehicleEntityId}";
        }

        private void CopyDestroyCmd()
        {
            if (SelectedVehicle == null) return;
            // For entity id 4123 this yields "#DestroyVehicle 4123".
            var cmd = $"#DestroyVehicle {SelectedVehicle.VehicleEntityId}";
            System.Windows.Clipboard.SetText(cmd);
            StatusText = $"Kopiert: {cmd}";
        }

        private static string ExtractTypeName(string selected)
        {
            selected = selected ?? "";
            // Splits on the dash the dropdown puts between name and count: "BPC_Rager — 3" gives
            // "BPC_Rager"; when no dash is found, or it is the first character, the whole text is
            // only trimmed.
            var i = selected.IndexOf("—", StringComparison.Ordinal);
            if (i <= 0) return selected.Trim();
            return selected.Substring(0, i).Trim();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so each setter raises the
        /// event with its own name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
