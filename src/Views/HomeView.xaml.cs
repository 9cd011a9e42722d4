/*
 * Home page whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ScumDBTool.Views
{
    public partial class HomeView : Page
    {
        public HomeView() => InitializeComponent();
    }
}
