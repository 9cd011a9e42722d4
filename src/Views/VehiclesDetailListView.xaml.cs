/*
 * A page that wraps the given vehicle rows in a VehiclesDetailListViewModel and binds its XAML to
 * that view model.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using ScumDBTool.Models;


namespace ScumDBTool.Views
{
    public partial class VehiclesDetailListView : Page
    {
        public VehiclesDetailListView(List<VehicleRow> vehicles)
        {
            InitializeComponent();
            DataContext = new VehiclesDetailListViewModel(vehicles);
        }
    }
}
