/*
 * Exposes the admin-rights union rows from AdminRightsService as an observable collection, filled
 * on construction and refilled on each Reload.
 */
using System.Collections.ObjectModel;
using ScumDBTool.Services;

namespace ScumDBTool.Models;

public sealed class AdminRightsViewModel
{
    private readonly AdminRightsService _svc;

    public ObservableCollection<AdminRightsUnionRow> UnionRows { get; } = new();

    public AdminRightsViewModel(AdminRightsService svc)
    {
        _svc = svc;
        Reload();
    }

    public void Reload()
    {
        UnionRows.Clear();
        foreach (var r in _svc.LoadUnion())
            UnionRows.Add(r);
    }
}
