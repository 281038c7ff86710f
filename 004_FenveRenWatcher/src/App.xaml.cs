using System;
using System.Windows;


namespace FenveRenWatcher {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {

        protected override void OnStartup(StartupEventArgs e) {

            base.OnStartup(e);

            // Window1 minimizes and hides itself in its constructor and lives in the system tray.
            // It is shown once and hidden again at once, so that its Loaded handler reads the
            // saved state at start-up. The default ShutdownMode (OnLastWindowClose) keeps the
            // program running while the window is hidden; closing the window ends it.
            Window1 window = new Window1();
            window.Show();
            window.Hide();
        }
    }
}
