/*
 * Sets up the application. The constructor installs a UI-thread exception handler, and startup
 * loads the settings, starts localization (using "de" when the saved language is blank), then
 * creates and shows the main window.
 */
using System.Windows;
using ScumDBTool.Services;

namespace ScumDBTool
{
    public partial class App : Application
    {
        /// <summary>
        /// Set by the first UI-thread exception and never reset, so only that one exception is
        /// shown; every later one is marked handled without any message.
        /// </summary>
        private static bool _shown;

        public App()
        {
            DispatcherUnhandledException += (s, e) =>
            {
                if (_shown)
                {
                    e.Handled = true;
                    return;
                }

                _shown = true;
                MessageBox.Show(e.Exception.ToString(), "UNHANDLED WPF EXCEPTION", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var settings = SettingsService.LoadOrCreate();
            LocalizationService.Instance.Init(string.IsNullOrWhiteSpace(settings.Language) ? "de" : settings.Language);

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
