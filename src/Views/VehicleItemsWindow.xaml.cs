/*
 * Shows one vehicle's containers: the constructor writes a heading and a summary line with the
 * entity id and container count, then binds the list to the given containers.
 */
using System.Collections.Generic;
using System.Windows;
using ScumDBTool.Models;

namespace ScumDBTool.Views
{
    public partial class VehicleItemsWindow : Window
    {
        public VehicleItemsWindow(string vehicleName, string vehicleEntityId, List<VehicleContainerInfo> containers)
        {
            InitializeComponent();

            Headline.Text = $"Fahrzeug: {vehicleName}";
            Subline.Text = $"VehicleEntityId: {vehicleEntityId} · Container: {containers.Count}";
            ContainersList.ItemsSource = containers;
        }
    }
}
