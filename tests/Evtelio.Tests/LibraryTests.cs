/*
 * Exercises the client's account and library code against the online service that ServiceFixture
 * hosts. It covers account creation, login and logout with the remembered account, favorites,
 * saved client settings, the catalog and its cache file, deployed apps read from registry keys,
 * version comparison, and a login while the service is stopped. NewUser gives every account a
 * unique name, so tests can share one running service. The Service collection keeps these tests
 * from running in parallel, which matters because LoginSingleton is shared and the last test
 * closes the host.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Evtelio.Client;
using Evtelio.Client.AppsView;
using LoginAccount.EvtelioOnlineSvc;
using Microsoft.Win32;
using VirtPackageAPI;
using Xunit;
using LibraryClient = AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient;

namespace Evtelio.Tests
{
    [Collection("Service")]
    public class LibraryTests
    {
        private readonly ServiceFixture service;

        /// <summary>
        /// xUnit passes in the collection's ServiceFixture; the last test replaces its Host.
        /// </summary>
        public LibraryTests(ServiceFixture service) { this.service = service; }

        private static string NewUser(string password)
        {
            // Eight hex characters of a fresh Guid keep each account distinct on the shared
            // service, which answers a repeated name with DuplicateUserName.
            string user = "user" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            Assert.Equal(MembershipCreateStatus.Success,
                LoginSingleton.Instance.login.TryCreateUser(user, password, 1, AccountUsageInfo.Personal));
            return user;
        }

        private static int CountStatusChanges(Action action)
        {
            int changes = 0;
            EventHandler handler = (s, e) => changes++;
            // The handler is removed in finally, so an assertion failing inside action leaves
            // nothing counting into later tests.
            LoginSingleton.LoginStatusChanged += handler;
            try { action(); }
            finally { LoginSingleton.LoginStatusChanged -= handler; }
            return changes;
        }

        [Fact]
        public void LoginRemembersTheAccountAndLogoutForgetsIt()
        {
            string user = NewUser("secret1");
            Login login = LoginSingleton.Instance.login;

            // A failed login must still raise the status event exactly once.
            Assert.Equal(1, CountStatusChanges(() => Assert.False(login.TryLogin(user, "wrong!", false, false))));
            Assert.False(LoginSingleton.IsLoggedIn());

            Assert.Equal(1, CountStatusChanges(() => Assert.True(login.TryLogin(user, "secret1", true, false))));
            Assert.True(LoginSingleton.IsLoggedIn());
            Assert.NotNull(LoginSingleton.AccountInfo().ClientSettings);
            // The next start finds the account remembered.
            Login next = new Login();
            Assert.Equal(user, next.userName);
            Assert.Equal("secret1", next.password);

            login.Logout();
            Assert.False(LoginSingleton.IsLoggedIn());
            Assert.Equal("", LoginSingleton.UserName());
            Assert.Equal("", new Login().userName);
        }

        [Fact]
        public void CreateAccountGivesTheServiceStatuses()
        {
            Login login = LoginSingleton.Instance.login;
            string user = NewUser("secret2");
            Assert.Equal(MembershipCreateStatus.DuplicateUserName, login.TryCreateUser(user, "secret2", 0, AccountUsageInfo.NotInformed));
            Assert.Equal(MembershipCreateStatus.InvalidEmail, login.TryCreateUser("not-an-address", "secret2", 0, AccountUsageInfo.NotInformed));
            Assert.True(login.IsUserActivated(user, "secret2"));
            Assert.False(login.IsUserActivated(user, "other-password"));
            Assert.True(login.SendActivationEmail(user, 1, AccountUsageInfo.Educational));
            Assert.False(login.SendActivationEmail("nobody@example.com", 1, AccountUsageInfo.Educational));
        }

        [Fact]
        public void CatalogIsCachedAndReadBack()
        {
            LibraryAppItem[] items;
            using (LibraryClient client = new LibraryClient()) {
                // An empty category returns the whole catalog; the second call expects catalog.xml
                // to hold exactly one app in "Games".
                items = LibraryAppItem.FromLibApps(client.LibraryApps("", "", ""), null, false);
                Assert.Single(client.LibraryApps("", "", "Games"));
            }
            Assert.Contains(items, i => i.CloudPkgId == "pkg-paint" && i.AppID == "Paint Studio" && i.BuildUid == "b-2003");

            string cache = Path.Combine(Utils.MyPath(), "LibCache.Test");
            LibraryAppItem.SaveObjects(cache, items);
            LibraryAppItem[] loaded = LibraryAppItem.LoadObjects(cache);
            // Each item's fields are joined into one string and compared in order, so a field lost
            // or reordered by save and load fails the test.
            Assert.Equal(items.Select(i => i.CloudPkgId + i.AppID + i.BuildUid + i.Version + i.Category + i.ImageUrl),
                loaded.Select(i => i.CloudPkgId + i.AppID + i.BuildUid + i.Version + i.Category + i.ImageUrl));

            // A file that is not a cache must load as null rather than throw.
            File.WriteAllText(cache, "not a cache");
            Assert.Null(LibraryAppItem.LoadObjects(cache));
        }

        [Fact]
        public void FavoritesFollowAddAndRemove()
        {
            string user = NewUser("secret3");
            using (LibraryClient client = new LibraryClient()) {
                client.LibraryFavorite(user, "secret3", true, new string[] { "pkg-chess" });
                Assert.Equal(new[] { "pkg-chess" }, client.LibraryMyApps(user, "secret3").Select(a => a.PkgId));
                client.LibraryFavorite(user, "secret3", false, new string[] { "pkg-chess" });
                Assert.Empty(client.LibraryMyApps(user, "secret3"));
                // A wrong password makes the service return null, not an empty list.
                Assert.Null(client.LibraryMyApps(user, "wrong!"));
            }
        }

        [Fact]
        public void SavedClientSettingsComeBackAtTheNextLogin()
        {
            string user = NewUser("secret4");
            using (EvtelioOnlineSvcClient client = new EvtelioOnlineSvcClient()) {
                client.AccountSetClientSetings(user, "secret4", new ClientSettings() { AutoDownloadMyApps = true, ConfirmRemove = false });
                // The service throws a FaultException for a wrong password, and the client must
                // surface it as a FaultException.
                Assert.Throws<FaultException>(() => client.AccountSetClientSetings(user, "wrong!", new ClientSettings()));
            }
            Login login = LoginSingleton.Instance.login;
            Assert.True(login.TryLogin(user, "secret4", false, false));
            ClientSettings settings = LoginSingleton.AccountInfo().ClientSettings;
            Assert.True(settings.AutoDownloadMyApps);
            Assert.False(settings.ConfirmRemove);
            // This setting was left unset above, so it is false: saved settings replace the ones
            // the account was created with rather than being merged into them.
            Assert.False(settings.OnRemoveDeleteCarrierExe);
            login.Logout();
        }

        [Fact]
        public void DeployedAppIsReadFromTheEngineKeys()
        {
            // Writes the values the engine keeps under HKCU\Software\VOS, one subkey per app, so
            // DeployedApp reads this app as if it were deployed.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\VOS\Test Deployed App")) {
                key.SetValue("AppID", "Test Deployed App");
                key.SetValue("CarrierExeName", "/tmp/TestDeployedApp.evtelio.exe");
                key.SetValue("CloudPkgId", "pkg-notes");
                key.SetValue("BuildUid", "b-1001");
                key.SetValue("Version", "1.2.0");
                key.SetValue("EngineVersion", "2.0.781");
                key.SetValue("Integrated", 0);
            }
            try {
                Assert.Contains(VirtPackage.DeployedApps(), a => a.AppID == "Test Deployed App");
                DeployedAppItem item = DeployedAppItem.FromDeployedApp(DeployedApp.FromAppID("Test Deployed App"));
                Assert.Equal("/tmp/TestDeployedApp.evtelio.exe", item.CarrierExeName);
                Assert.Equal("pkg-notes", item.CloudPkgId);
                Assert.Equal("b-1001", item.BuildUid);
                Assert.Equal("1.2.0", item.Version);
                Assert.Equal("2.0.781", item.EngineVersion);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VOS\Test Deployed App", true))
                    key.SetValue("Integrated", 1);
                // Integrated changed after item was built, so this expects IsIntegrated to read
                // the current state rather than a value taken at creation.
                Assert.True(item.IsIntegrated());
                Assert.Null(DeployedApp.FromAppID("No Such App"));
            }
            finally {
                // Removes the key even when an assertion fails, so later runs and DeployedApps
                // never see the test app.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\VOS\Test Deployed App");
            }
        }

        [Fact]
        public void UtilsComparesVersionsAndReportsPrograms()
        {
            Assert.True(Utils.CompareVersions("2.0.10", "2.0.9") > 0);
            // "2.0" must sort below "2.0.780" and "2.0.10" above "2.0.9", so the parts must
            // compare as numbers, not as text.
            Assert.True(Utils.CompareVersions("2.0", "2.0.780") < 0);
            Assert.Equal(0, Utils.CompareVersions("2.0.780", "2.0.780"));
            int exitCode = 5;
            // A missing program must give false and leave exitCode untouched, which the unchanged
            // 5 shows.
            Assert.False(Utils.ExecProg(Path.Combine(Utils.MyPath(), "NoSuchProgram.exe"), "", ref exitCode, true));
            Assert.Equal(5, exitCode);
        }

        [Fact]
        public void LoginWithNoServiceFailsQuietlyAndEndsTheLoginInProgress()
        {
            // Stops the shared host, so the login below cannot reach the service.
            service.Host.Close();
            try {
                Login login = LoginSingleton.Instance.login;
                // Marks a login as in progress under login.Lock, so the test can check that a
                // failed TryLogin clears the mark.
                lock (login.Lock) { login.isLoginInProgress = true; }
                bool result = true;
                Assert.Equal(1, CountStatusChanges(() => result = login.TryLogin("someone@example.com", "secret", true, false)));
                Assert.False(result);
                Assert.False(LoginSingleton.IsLoginInProgress());
            }
            finally {
                // Restarts the host in finally, so later tests in the collection have a service
                // again.
                service.Host = EvtelioOnlineSvc.Program.Start(ServiceFixture.Url);
            }
        }
    }
}
