/*
 * Runs a modal window where a user either logs in or registers a new account, then waits for that
 * account to be activated. The CurMode setter is the single place that swaps panel visibility and
 * focus between the login form, the registration form and the waiting screen. The OK button either
 * calls TryLogin or validates the registration fields and calls TryCreateUser; success switches to
 * the waiting screen and starts a DispatcherTimer that polls IsUserActivated and then logs in.
 * Shared state is the current mode and that timer, which is stopped whenever the wait screen is
 * left or the window closes. Callers use Login(), which shows the dialog and reports whether it
 * ended with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Evtelio.Client
{
    /// <summary>
    /// Interaction logic for PrettyLogin.xaml
    /// </summary>
    public partial class PrettyLogin : Window
    {
        /// <summary>
        /// Each value selects one of the three layouts applied in the CurMode setter.
        /// </summary>
        public enum Mode { Login, Register, WaitActivation };
        Mode curMode;
        /// <summary>
        /// Stays null until a registration succeeds, which is why each use checks for null first.
        /// </summary>
        DispatcherTimer waitActivaterTimer;
        public Mode CurMode
        {
            get { return curMode; }
            // The layout is reapplied even when the value equals the current mode. Each case sets
            // all five panels so nothing from the previous mode stays visible.
            set
            {
                curMode = value;
                // Polling belongs to the wait screen, so leaving it stops the poll.
                if (curMode != Mode.WaitActivation && waitActivaterTimer != null)
                    waitActivaterTimer.Stop();
                switch (curMode)
                {
                    case Mode.Login:
                        panelLoginMode.Visibility = System.Windows.Visibility.Visible;
                        panelRegister.Visibility = System.Windows.Visibility.Hidden;
                        tbLogin.Visibility = System.Windows.Visibility.Visible;
                        panelAccountBenefits.Visibility = System.Windows.Visibility.Hidden;
                        panelWaitingActivation.Visibility = System.Windows.Visibility.Hidden;
                        // Focus goes to the first field of the form being shown; the waiting
                        // screen has no input field to focus.
                        tbUserName.Focus();
                        break;
                    case Mode.Register:
                        panelLoginMode.Visibility = System.Windows.Visibility.Hidden;
                        panelRegister.Visibility = System.Windows.Visibility.Visible;
                        tbLogin.Visibility = System.Windows.Visibility.Hidden;
                        panelAccountBenefits.Visibility = System.Windows.Visibility.Visible;
                        panelWaitingActivation.Visibility = System.Windows.Visibility.Hidden;
                        tbNewUserName.Focus();
                        break;
                    case Mode.WaitActivation:
                        panelLoginMode.Visibility = System.Windows.Visibility.Hidden;
                        panelRegister.Visibility = System.Windows.Visibility.Hidden;
                        tbLogin.Visibility = System.Windows.Visibility.Hidden;
                        panelAccountBenefits.Visibility = System.Windows.Visibility.Visible;
                        panelWaitingActivation.Visibility = System.Windows.Visibility.Visible;
                        break;
                }
            }
        }
        public int SubscribeToNews
        {
            // An unset (null) checkbox counts as not subscribed, so the value is always 0 or 1.
            get { return (cbSubscribeNews.IsChecked ?? false) ? 1 : 0; }
        }
        public LoginAccount.EvtelioOnlineSvc.AccountUsageInfo UsageInfo
        {
            get
            {
                // The first checked radio button wins in the order personal, business,
                // governmental, educational; with none checked the result is NotInformed.
                if (radioPersonal.IsChecked ?? false)
                    return LoginAccount.EvtelioOnlineSvc.AccountUsageInfo.Personal;
                if (radioBusiness.IsChecked ?? false)
                    return LoginAccount.EvtelioOnlineSvc.AccountUsageInfo.SmallOrMediumBusiness;
                if (radioGov.IsChecked ?? false)
                    return LoginAccount.EvtelioOnlineSvc.AccountUsageInfo.Governmental;
                if (radioEdu.IsChecked ?? false)
                    return LoginAccount.EvtelioOnlineSvc.AccountUsageInfo.Educational;
                return LoginAccount.EvtelioOnlineSvc.AccountUsageInfo.NotInformed;
            }
        }

        public PrettyLogin()
        {
            InitializeComponent();
            // Assigning the property rather than the field makes the window open in the login
            // layout.
            CurMode = Mode.Login;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void DragAreaGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Reads the registration fields again on each tick and lower-cases the name the same way
        /// btnOK_Click did when it created the account.
        /// </summary>
        public void WaitActivationTimer_Tick(object sender, EventArgs e)
        {
            string userName = tbNewUserName.Text.ToLower();
            if (LoginSingleton.Instance.login.IsUserActivated(
                userName, tbNewPassword.Password))
            {
                // The timer is stopped before the blocking message box, so later ticks cannot
                // repeat the activation check and the message.
                waitActivaterTimer.Stop();
                MessageBox.Show("Congratulations. Account activated.");
                // Logs in with remember set to true; a true DialogResult closes the dialog and
                // makes Login() return true.
                if (LoginSingleton.Instance.login.TryLogin(
                    userName, tbNewPassword.Password, true, true))
                    this.DialogResult = true;
                else
                    // Shouldn't really happen
                    CurMode = Mode.Register;
            }
        }

        // Returns true when the dialog was confirmed.
        // Returns false otherwise.
        public bool Login()
        {
            // ShowDialog returns a nullable bool and blocks until the window closes; both null and
            // false map to false.
            if (this.ShowDialog() == true)
                return true;
            else
                return false;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Without this the timer would keep polling the service after the window is gone.
            if (waitActivaterTimer != null)
                waitActivaterTimer.Stop();
            base.OnClosed(e);
        }

        private void changeModeBtn_Click(object sender, RoutedEventArgs e)
        {
            // From either Register or WaitActivation this returns to the login form.
            if (CurMode == Mode.Login)
                CurMode = Mode.Register;
            else
                CurMode = Mode.Login;
        }

        private void lnkForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            Utils.ShellExec("http://online.vendor.example/userPasswordRecovery.aspx");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, and Login() then returns false.
            DialogResult = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (CurMode == Mode.Login)
            {
                // A failed login leaves the window open so the user can try again.
                if (LoginSingleton.Instance.login.TryLogin(
                    tbUserName.Text, tbPassword.Password, cbMemorize.IsChecked ?? false, true))
                    DialogResult = true;
            }
            else
            {
                // Every mode other than Login runs registration. Checks run in order and the first
                // failure shows its message and returns; for example, a 5-character name is
                // rejected before any password check.
                if (tbNewUserName.Text.Length < 6 || tbNewUserName.Text.Length > 60)
                {
                    MessageBox.Show("Incorrect e-mail address");
                    return;
                }
                if (tbNewPassword.Password.Length < 6)
                {
                    MessageBox.Show("Password too short");
                    return;
                }
                if (tbNewPassword.Password.Length > 60)
                {
                    MessageBox.Show("Password too long");
                    return;
                }
                if (tbNewPassword.Password != tbNewPasswordConfirm.Password)
                {
                    MessageBox.Show("Passwords do not match");
                    return;
                }

                // The name is lower-cased here, in the activation poll and in the resend, so all
                // three send the same form to the service.
                string userName = tbNewUserName.Text.ToLower();
                LoginAccount.EvtelioOnlineSvc.MembershipCreateStatus createRes =
                    LoginSingleton.Instance.login.TryCreateUser(
                        userName, tbNewPassword.Password, SubscribeToNews, UsageInfo);
                // A status without a case here leaves the form unchanged and shows no message.
                switch (createRes)
                {
                    case LoginAccount.EvtelioOnlineSvc.MembershipCreateStatus.Success:
                        // Go "wait" mode
                        CurMode = Mode.WaitActivation;
                        // Polls every 3 seconds on the UI thread. Leaving the wait screen or
                        // closing the window stops it.
                        waitActivaterTimer = new DispatcherTimer();
                        // Hours, minutes, seconds: a 3-second interval.
                        waitActivaterTimer.Interval = new TimeSpan(0, 0, 3);
                        waitActivaterTimer.Tick += new EventHandler(WaitActivationTimer_Tick);
                        waitActivaterTimer.Start();
                        break;

                    case LoginAccount.EvtelioOnlineSvc.MembershipCreateStatus.DuplicateEmail:
                    case LoginAccount.EvtelioOnlineSvc.MembershipCreateStatus.DuplicateProviderUserKey:
                    case LoginAccount.EvtelioOnlineSvc.MembershipCreateStatus.DuplicateUserName:
                        // Yes resends the activation mail and returns to the login form; No leaves
                        // the registration form as it is.
                        if (MessageBox.Show("User already exists. Resend activation mail?", "Already exists",
                            MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            // Null event args are passed because the handler reads only the form
                            // fields.
                            resendActivationBtn_Click(sender, null);
                            CurMode = Mode.Login;
                        }
                        break;

                    case LoginAccount.EvtelioOnlineSvc.MembershipCreateStatus.InvalidEmail:
                    case LoginAccount.EvtelioOnlineSvc.MembershipCreateStatus.InvalidUserName:
                        MessageBox.Show("Invalid address. Please try a different one.");
                        break;

                    case LoginAccount.EvtelioOnlineSvc.MembershipCreateStatus.InvalidPassword:
                        MessageBox.Show("Invalid password. Please try a different one.");
                        break;
                }
            }
        }

        private void resendActivationBtn_Click(object sender, RoutedEventArgs e)
        {
            string userName = tbNewUserName.Text.ToLower();
            // The resend carries the same subscription and usage choices as the registration form
            // currently shows.
            if (LoginSingleton.Instance.login.SendActivationEmail(userName, SubscribeToNews, UsageInfo))
                MessageBox.Show("Activation email sent again");
            else
                MessageBox.Show("Failed resending activation email");
        }
    }
}
