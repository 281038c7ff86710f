using System;
using System.Windows;


namespace FenveRenConfigure
{
    /// <summary>
    /// Interaction logic for App.xaml. Window1 opens through StartupUri and reads its command line
    /// (the uninstall argument) itself.
    /// </summary>
    public partial class App : Application
    {
    }
}
