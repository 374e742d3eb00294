/*
 * Provides a custom entry point that shows the splash window before the application object exists.
 * The constructor then runs the main window's static startup hook, sets the startup window and
 * enters the message loop, so Main returns only after the application exits.
 */
using System;
using System.Windows;
using Evtelio.Client.Splash;

namespace WpfClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [STAThread]
        static void Main()
        {
            Splasher.Splash = new Evtelio.Client.Splash.SplashScreen();
            Splasher.ShowSplash();
            new App();
        }

        public App()
        {
            // This is a direct call with null sender and null args, made before Run starts the
            // message loop.
            WpfClient.MainWindow.Application_Startup(null, null);
            StartupUri = new System.Uri("MainWindow.xaml", UriKind.Relative);
            Run();
        }
    }
}
