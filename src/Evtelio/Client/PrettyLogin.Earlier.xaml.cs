/*
 * Shows a modal login dialog whose result tells the caller whether sign-in succeeded. The dialog
 * closes with true only after the shared login object accepts the typed credentials. Cancel closes
 * it with false. Two links open web pages through the shell, and a left-button press on the drag
 * grid moves the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Messages;

namespace Evtelio.Client
{
    /// <summary>
    /// Interaction logic for PrettyLogin.xaml
    /// </summary>
    public partial class PrettyLogin : Window
    {
        public PrettyLogin()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void DragAreaGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        public bool Login()
        {
            // ShowDialog returns a nullable bool, so both null and false become false.
            var res = ShowDialog();
            if (res == true)
                return true;
            return false;
        }
        private void registerBtn_Click(object sender, RoutedEventArgs e)
        {
            Evtelio.Utils.ShellExec("http://portal.example/userRegister.aspx");
        }

        private void lnkForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            Evtelio.Utils.ShellExec("http://portal.example/userPasswordRecovery.aspx");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, so ShowDialog in Login returns false.
            this.DialogResult = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            var loginSingleton = LoginSingleton.Instance;
            var login = loginSingleton.login;

            // An indeterminate memorize box counts as unchecked.
            var result = login.TryLogin(tbUserName.Text, tbPassword.Password,
                    cbMemorize.IsChecked ?? false,
                    true);

            // On failure the dialog stays open so the user can try again.
            if (result)
            {
                this.DialogResult = true;
            }

        }
    }
}
