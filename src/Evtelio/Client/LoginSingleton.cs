using System;
using LoginAccount.EvtelioOnlineSvc;

namespace Evtelio.Client
{
    public class LoginSingleton
    {
        private static readonly LoginSingleton instance = new LoginSingleton();
        public readonly Login login = new Login();

        public static event EventHandler LoginStatusChanged;

        public static LoginSingleton Instance
        {
            get { return instance; }
        }

        internal static void OnLoginStatusChanged()
        {
            EventHandler handler = LoginStatusChanged;
            if (handler != null)
                handler(instance, EventArgs.Empty);
        }

        /// <summary>
        /// The account logged in, or else the one remembered for logging in at start.
        /// </summary>
        public static string UserName()
        {
            lock (instance.login.Lock) { return instance.login.userName; }
        }

        public static string Password()
        {
            lock (instance.login.Lock) { return instance.login.password; }
        }

        public static bool IsLoggedIn()
        {
            lock (instance.login.Lock) { return instance.login.isLoggedIn; }
        }

        public static bool IsLoginInProgress()
        {
            lock (instance.login.Lock) { return instance.login.isLoginInProgress; }
        }

        public static AccountInfo AccountInfo()
        {
            lock (instance.login.Lock) { return instance.login.accountInfo; }
        }

        /// <summary>
        /// The credentials of the account logged in; empty when logged out.
        /// </summary>
        public static void GetUserNamePassword(out string userName, out string password)
        {
            lock (instance.login.Lock) {
                bool loggedIn = instance.login.isLoggedIn;
                userName = loggedIn ? instance.login.userName : "";
                password = loggedIn ? instance.login.password : "";
            }
        }
    }
}
