/*
 * Builds an ElevatedUserViewModel over an FTP adapter made from the settings and starts its
 * asynchronous load whenever the page raises Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using ScumDBTool.Models;
using ScumDBTool.Services;
using ScumDBTool.ViewModels;

namespace ScumDBTool.Views
{
    public partial class ElevatedUserView : Page
    {
        public ElevatedUserView(AppSettings settings)
        {
            InitializeComponent();

            var ftp = new FluentFtpServiceAdapter(settings);
            DataContext = new ElevatedUserViewModel(new ElevatedUserService(ftp));

            // Beim Einblenden einmal initial laden
            Loaded += async (_, __) =>
            {
                // Skips loading if DataContext no longer holds the view model.
                if (DataContext is ElevatedUserViewModel vm)
                    await vm.InitializeAsync();
            };
        }
    }
}
