using System;
using System.Security.Cryptography;
using System.Text;
using LoginAccount.EvtelioOnlineSvc;
using Microsoft.Win32;

namespace Evtelio.Client
{
    /// <summary>
    /// The account the client is logged in with. Fields are read and written under Lock, since logins run on
    /// worker threads.
    /// </summary>
    public class Login
    {
        private const string AccountKey = @"Software\Evtelio";

        public readonly object Lock = new object();
        public bool isLoggedIn = false;
        public bool isLoginInProgress = false;
        public AccountInfo accountInfo = null;
        internal string userName = "";
        internal string password = "";

        public Login()
        {
            // The account remembered at the last login, if any.
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AccountKey, false)) {
                    byte[] protectedPassword = (key == null) ? null : key.GetValue("Password") as byte[];
                    if (protectedPassword != null) {
                        userName = (string)key.GetValue("UserName", "");
                        password = Encoding.UTF8.GetString(
                            ProtectedData.Unprotect(protectedPassword, null, DataProtectionScope.CurrentUser));
                    }
                }
            }
            catch { userName = password = ""; }
        }

        /// <summary>
        /// Logs in; remember keeps the account for the next start. Ends the login in progress and raises
        /// LoginStatusChanged whether it succeeds or not.
        /// </summary>
        public bool TryLogin(string userName, string password, bool remember, bool showErrors)
        {
            AccountInfo info = null;
            string error = null;
            try {
                using (EvtelioOnlineSvcClient client = new EvtelioOnlineSvcClient()) {
                    info = client.AccountLogin(userName, password);
                }
                if (info == null)
                    error = "Wrong e-mail address or password";
            }
            catch (Exception ex) {
                error = "Login failed: " + ex.Message;
            }
            lock (Lock) {
                isLoginInProgress = false;
                isLoggedIn = (info != null);
                if (isLoggedIn) {
                    accountInfo = info;
                    this.userName = userName;
                    this.password = password;
                }
            }
            if (info != null)
                RememberAccount(remember ? userName : null, password);
            else if (showErrors)
                System.Windows.Forms.MessageBox.Show(error);
            LoginSingleton.OnLoginStatusChanged();
            return info != null;
        }

        public void Logout()
        {
            lock (Lock) {
                isLoggedIn = false;
                accountInfo = null;
                userName = password = "";
            }
            RememberAccount(null, null);
            LoginSingleton.OnLoginStatusChanged();
        }

        private void RememberAccount(string userName, string password)
        {
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AccountKey)) {
                    if (userName == null) {
                        key.DeleteValue("UserName", false);
                        key.DeleteValue("Password", false);
                        return;
                    }
                    key.SetValue("UserName", userName);
                    key.SetValue("Password", ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
                }
            }
            catch { }
        }

        public bool IsUserActivated(string userName, string password)
        {
            try {
                using (EvtelioOnlineSvcClient client = new EvtelioOnlineSvcClient()) {
                    return client.AccountIsActivated(userName, password);
                }
            }
            catch { return false; }
        }

        public MembershipCreateStatus TryCreateUser(string userName, string password, int subscribeNews, AccountUsageInfo usageInfo)
        {
            try {
                using (EvtelioOnlineSvcClient client = new EvtelioOnlineSvcClient()) {
                    return client.AccountCreate(userName, password, subscribeNews, usageInfo);
                }
            }
            catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show("Failed creating the account: " + ex.Message);
                return MembershipCreateStatus.ProviderError;
            }
        }

        public bool SendActivationEmail(string userName, int subscribeNews, AccountUsageInfo usageInfo)
        {
            try {
                using (EvtelioOnlineSvcClient client = new EvtelioOnlineSvcClient()) {
                    return client.AccountSendActivationEmail(userName, subscribeNews, usageInfo);
                }
            }
            catch { return false; }
        }
    }
}
