// Stand-in for the client's online service. It hosts on the URL given at start (on 127.0.0.1) the contract that
// the client's two service references call, and answers from what it was sent and what it holds: accounts (created
// active), their client settings and favorites, votes, and the catalog read from catalog.xml beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using LoginAccount.EvtelioOnlineSvc;
using App = AppsView.EvtelioOnlineSvc.App;

namespace EvtelioOnlineSvc
{
    public class Account
    {
        public string Password;
        public bool Activated;
        public int ActivationMailsSent;
        public int SubscribeNews;
        public AccountUsageInfo UsageInfo;
        public ClientSettings ClientSettings;
        public List<string> Favorites = new List<string>();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class OnlineSvc : LoginAccount.EvtelioOnlineSvc.IEvtelioOnlineSvc, AppsView.EvtelioOnlineSvc.IEvtelioOnlineSvc
    {
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int[]> Votes = new Dictionary<string, int[]>();
        private readonly App[] catalog;

        public OnlineSvc(string catalogFile)
        {
            catalog = XDocument.Load(catalogFile).Root.Elements("app").Select(e => new App() {
                PkgId = (string)e.Attribute("PkgId"),
                AppID = (string)e.Attribute("AppID"),
                BuildUid = (string)e.Attribute("BuildUid"),
                Version = (string)e.Attribute("Version"),
                Category = (string)e.Attribute("Category"),
                IconUrl = (string)e.Attribute("IconUrl"),
                PkgUrl = (string)e.Attribute("PkgUrl")
            }).ToArray();
        }

        private Account Find(string userName, string password)
        {
            Account account;
            if (userName != null && Accounts.TryGetValue(userName, out account) && account.Password == password && account.Activated)
                return account;
            return null;
        }

        private Account Require(string userName, string password)
        {
            Account account = Find(userName, password);
            if (account == null)
                throw new FaultException("Wrong user name or password");
            return account;
        }

        public AccountInfo AccountLogin(string userName, string password)
        {
            Account account = Find(userName, password);
            return (account == null) ? null : new AccountInfo() { ClientSettings = account.ClientSettings };
        }

        public MembershipCreateStatus AccountCreate(string userName, string password, int subscribeNews, AccountUsageInfo usageInfo)
        {
            if (userName == null || !Regex.IsMatch(userName, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return MembershipCreateStatus.InvalidEmail;
            if (password == null || password.Length < 6)
                return MembershipCreateStatus.InvalidPassword;
            if (Accounts.ContainsKey(userName))
                return MembershipCreateStatus.DuplicateUserName;
            Accounts[userName] = new Account() {
                Password = password,
                Activated = true,
                ActivationMailsSent = 1,
                SubscribeNews = subscribeNews,
                UsageInfo = usageInfo,
                ClientSettings = new ClientSettings() { OnRemoveDeleteCarrierExe = true, ConfirmRemove = true }
            };
            return MembershipCreateStatus.Success;
        }

        public bool AccountIsActivated(string userName, string password)
        {
            return Find(userName, password) != null;
        }

        public bool AccountSendActivationEmail(string userName, int subscribeNews, AccountUsageInfo usageInfo)
        {
            Account account;
            if (userName == null || !Accounts.TryGetValue(userName, out account))
                return false;
            account.ActivationMailsSent++;
            account.SubscribeNews = subscribeNews;
            account.UsageInfo = usageInfo;
            return true;
        }

        public void AccountSetClientSetings(string userName, string password, ClientSettings clientSettings)
        {
            Require(userName, password).ClientSettings = clientSettings;
        }

        public App[] LibraryAppsById(string userName, string password, string[] pkgIds)
        {
            if (Find(userName, password) == null)
                return null;
            return catalog.Where(a => pkgIds.Contains(a.PkgId)).ToArray();
        }

        public App[] LibraryApps(string userName, string password, string category)
        {
            return catalog.Where(a => String.IsNullOrEmpty(category) || a.Category == category).ToArray();
        }

        public App[] LibraryMyApps(string userName, string password)
        {
            Account account = Find(userName, password);
            if (account == null)
                return null;
            return catalog.Where(a => account.Favorites.Contains(a.PkgId)).ToArray();
        }

        public App[] LibraryPublicApps()
        {
            return catalog;
        }

        public void LibraryFavorite(string userName, string password, bool add, string[] pkgIds)
        {
            Account account = Require(userName, password);
            foreach (string pkgId in pkgIds) {
                account.Favorites.Remove(pkgId);
                if (add && catalog.Any(a => a.PkgId == pkgId))
                    account.Favorites.Add(pkgId);
            }
        }

        public void LibraryVote(string userName, string password, string pkgId, bool works)
        {
            if (!catalog.Any(a => a.PkgId == pkgId))
                throw new FaultException("Unknown package " + pkgId);
            int[] votes;
            if (!Votes.TryGetValue(pkgId, out votes))
                Votes[pkgId] = votes = new int[2];
            votes[works ? 0 : 1]++;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Hosts the service at url with the catalog beside this program.
        /// </summary>
        public static ServiceHost Start(string url)
        {
            string catalogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.xml");
            ServiceHost host = new ServiceHost(new OnlineSvc(catalogFile), new Uri(url));
            // The service's one contract, as the client's two references each see a part of it.
            BasicHttpBinding binding = new BasicHttpBinding();
            host.AddServiceEndpoint(typeof(LoginAccount.EvtelioOnlineSvc.IEvtelioOnlineSvc), binding, "");
            host.AddServiceEndpoint(typeof(AppsView.EvtelioOnlineSvc.IEvtelioOnlineSvc), binding, "");
            host.Open();
            return host;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1) {
                Console.Error.WriteLine("usage: mono EvtelioOnlineSvc.exe http://127.0.0.1:PORT/EvtelioOnlineSvc");
                return 2;
            }
            Start(args[0]);
            Console.WriteLine("Online service stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
