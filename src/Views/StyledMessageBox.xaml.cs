/*
 * Shows a modal message dialog whose XAML binds to its own title, message and button text; the
 * static Show builds one, centers it on the owner or the screen, and blocks.
 */
using System.Windows;

namespace ScumDBTool.Views
{
    public partial class StyledMessageBox : Window
    {
        public string TitleText { get; set; } = "Hinweis";
        public string MessageText { get; set; } = "";
        public string OkText { get; set; } = "OK";

        public StyledMessageBox()
        {
            InitializeComponent();
            // The window is its own binding source, so the three text properties feed the XAML
            // directly.
            DataContext = this;
        }

        public static void Show(Window? owner, string message, string title = "Hinweis")
        {
            // Falls kein Owner, MessageBox-Style: zentral anzeigen
            var dlg = new StyledMessageBox
            {
                Owner = owner,
                TitleText = title,
                MessageText = message,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            // Returns only after Ok_Click or Close_Click closes the window.
            dlg.ShowDialog();
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => Close();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
