/*
 * Admin rights page whose binding source is an AdminRightsViewModel built over an
 * AdminRightsService and a new ScumDbService; the reload button calls the view model's Reload.
 */
using System.Windows;
using System.Windows.Controls;
using ScumDBTool.Models;
using ScumDBTool.Services;

namespace ScumDBTool.Views
{
    public partial class AdminRightsView : Page
    {
        public AdminRightsView()
        {
            InitializeComponent();

            var service = new AdminRightsService(new ScumDbService());
            DataContext = new AdminRightsViewModel(service);
        }

        private void Reload_Click(object sender, RoutedEventArgs e) => ((AdminRightsViewModel)DataContext).Reload();
    }
}
