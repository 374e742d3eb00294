using System.Windows;

namespace Evtelio.Client.Splash
{
    /// <summary>
    /// Shown by Main until the main window has loaded.
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
        }
    }
}
