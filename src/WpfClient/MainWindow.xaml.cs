/*
 * Runs the main window of a desktop client that shows four AppsList views: packages deployed on
 * this machine, a public library, the signed-in user's favorites and available updates. Worker
 * threads gather data from the registry, from carrier executables, from local cache files and from
 * a WCF service, then pass the results to the UI thread through Dispatcher.Invoke. A threading
 * Timer ticking every 500 ms drives periodic refreshes of running-app state, the deployed list,
 * favorites and updates, and animates the tray icon while favorites download. List actions start
 * worker threads that run a package's carrier executable with command-line switches, and the
 * window saves and restores separate bounds for a regular layout and a mini layout.
 */
using Evtelio;
using Evtelio.Client;
using Evtelio.Client.AppsView;
using Evtelio.Client.AppStreaming;
using Evtelio.OpenSrc.Common;
using Microsoft.Win32;
using MyDownloader.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VirtPackageAPI;
using WpfAppsList;
using WpfGayaBtn;

namespace WpfClient
{
	public partial class MainWindow : Window
	{
        /// <summary>
        /// Read in Window_Loaded from the file version of AppVirtDll.dll in the executable's
        /// folder. It stays null when that read throws, and is then shown as empty in lblVersion,
        /// in the settings form and in the help request.
        /// </summary>
        private string MyVersion;
        /// <summary>
        /// Assigned in Window_Loaded: first the directory of the running module, then the full path
        /// of the main executable in that directory.
        /// </summary>
        private string MyExeName;      
        /// <summary>
        /// Timer period in milliseconds. UiProgressTimer_Tick turns ticks into seconds with 1000 /
        /// uiTimerPeriod, so the value must stay between 1 and 1000. Above 1000 the divisor becomes
        /// 0 and the tick throws; 500 gives 2 ticks per second.
        /// </summary>
        private int uiTimerPeriod = 500;
        /// <summary>
        /// Counts timer ticks since the timer started. Only UiProgressTimer_Tick changes it, and
        /// its periodic schedule is derived from this count.
        /// </summary>
        private int uiTimerTicks = 0;
        /// <summary>
        /// Filled and initialised once in Window_Loaded, before any download can start from the
        /// lists.
        /// </summary>
        private List<MyDownloader.Core.Extensions.IExtension> myDownloaderExtensions;
        /// <summary>
        /// The four main lists in a fixed order. RefreshBroadcastByCloudPkgId walks them, plus the
        /// MyBox dialog's list while that dialog is open, so that every view redraws an item whose
        /// state changed.
        /// </summary>
        private List<WpfAppsList.AppsList> appsLists;
        /// <summary>
        /// Items are added, removed, replaced and iterated inside lock(libraryApps), because
        /// worker-thread callbacks and UI handlers both reach this list.
        /// </summary>
        private List<AppItem> libraryApps = new List<AppItem>();   // holds all library apps, as displayed on the catalog or favoritesBox
        /// <summary>
        /// System.Threading.Timer calls its callback on thread-pool threads, so
        /// UiProgressTimer_Tick must marshal every control access through the Dispatcher.
        /// </summary>
        private System.Threading.Timer uiTimer = null;
        /// <summary>
        /// Not null only while the MyBox dialog opened by myBox_MouseLeftButtonUp is showing.
        /// Broadcasts include its list only during that time.
        /// </summary>
        private MyBoxWin favoritesWin;
        /// <summary>
        /// True only until the first RefreshDeployedApps call. That call alone may switch to the
        /// library tab when no deployed apps are shown.
        /// </summary>
        private bool firstRefreshDeployed = true;
        /// <summary>
        /// Set at startup and on every login change. RefreshDeployedApps clears it and then calls
        /// RegisterDownloadDirIfNeeded, so the registry check runs at most once per change.
        /// </summary>
        private bool registerDownloadDirIfNeeded = true;
        /// <summary>
        /// True when the constructor finds no LibCache.Icons folder, which the constructor then
        /// creates. The first public RefreshLibraryApps call seeds the cache from the server and
        /// clears the flag.
        /// </summary>
        private bool deployPublicLibCache = false;
        /// <summary>
        /// Hash text from the last ShowRunningApps recomputation. A new text, or a reset request,
        /// triggers a new pass over the deployed items.
        /// </summary>
        private string runningAppsLastHash = "";
        /// <summary>
        /// This field and the seven after it hold the sizes and margins that the XAML layout gave
        /// the tab button, the button grid, the logo and MyBox. The constructor reads them before
        /// any resizing.
        /// </summary>
        private double gayaWidth;
        private double gayaHeight;
        private double gayaFontSize;
        private Thickness gayaThickness;
        private Thickness gridGayaBtnsMargin;
        private double gridLogoWidth;
        private double myBoxWidth;
        private double myBoxHeight;
        /// <summary>
        /// Selects the mini or regular layout. It decides which settings keys LoadWinSize and
        /// SaveWinSize use and which styling Window_SizeChanged applies.
        /// </summary>
        private bool miniMode = false;
        /// <summary>
        /// Ticks once per second on the UI thread to flip the tray icon. UiProgressTimer_Tick
        /// starts and stops it according to whether any favorite is downloading.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer TrayIconAnimTimer = null;
        private System.Drawing.Icon normalTrayIcon;
        private System.Drawing.Icon negativeTrayIcon;
        /// <summary>
        /// One enumerator is reused for every poll of running virtual apps: by ShowRunningApps and,
        /// after a removal, by RemovePkg.
        /// </summary>
        private VirtPackage.RunningAppsEnumerator rae = new VirtPackage.RunningAppsEnumerator();
        /// <summary>
        /// Last registry subkey count from UiRefreshHash.HashDeployedApps. Login changes and F5
        /// reset it to 0 to force a reload on the next deployed refresh. A real count of 0 matches
        /// that reset value and causes no reload.
        /// </summary>
        private int deployedAppsLastHash = 0;
        /// <summary>
        /// False while RefreshDeployedApps rebuilds the deployed list. ShowRunningApps, update
        /// checks and auto-download skip their work until it is true again, because they read that
        /// list.
        /// </summary>
        private bool deployedAppsReady = false;
        /// <summary>
        /// Re-entry guard for RefreshUpdateApps. It is a plain bool, checked and set without a
        /// lock.
        /// </summary>
        private bool inRefreshUpdateApps = false;
        /// <summary>
        /// Re-entry guard for UiProgressTimer_Tick, so a slow tick makes later ticks return at once
        /// instead of piling up.
        /// </summary>
        private bool inUiProgressTimer = false;
        /// <summary>
        /// Window state captured just before hiding to the tray and restored when the tray icon is
        /// clicked.
        /// </summary>
        private WindowState storedWindowState;
        /// <summary>
        /// Created on the first minimize to the tray and then reused. It stays null until then,
        /// which the tray animation code checks.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon = null;
        /// <summary>
        /// Alternates between 0 and 1 through XOR and picks which of the two tray icons to show
        /// next.
        /// </summary>
        private int TrayIconAnimIndex = 0;

		/// <summary>
		/// Checks that only one instance runs, builds the UI, hooks list events and app-state
		/// callbacks, starts the UI timer, loads the tray icons and restores the window bounds for
		/// the saved layout.
		/// </summary>
		public MainWindow()
		{
            // When the named single-instance check fails, the process exits with code 1 before any
            // UI is built.
            if (!Utils.IsSingleInstance("ZalveFen.Singleton"))
                Environment.Exit(1);

            // A failure in InitializeComponent is only reported in a message box. Construction
            // then goes on with the remaining steps.
            try
            {
                this.InitializeComponent();
                try {
                    // The caption shadow is decorative, so any failure applying it is ignored and
                    // the shadow stays as the XAML defined it.
                    PolylineShadow();
                } catch { }
            }
            catch (System.MissingMethodException mme)
            {
                MessageBox.Show("MissingMethodException: " + mme.Message + "\n" + mme.StackTrace);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace);
            }
           
            // The folder's existence must be tested before CreateDirectory on the next line.
            // Otherwise the flag would always be false and the public cache would never be seeded.
            this.deployPublicLibCache = !Directory.Exists(Path.Combine(Utils.MyPath(), "LibCache.Icons"));
            try { Directory.CreateDirectory(Path.Combine(Utils.MyPath(), "LibCache.Icons")); }
            catch { }

			// Hands these methods to the shared app-state object, so list items elsewhere can ask
			// this window whether a package is a favorite, deployed or up to date, and ask it to
			// redraw every view of a package.
			AppStateSingleton.Instance.appState.IsFavorite = new AppStateChecker.DelegateAppStateCheck(IsFavorite);
            AppStateSingleton.Instance.appState.IsDeployed = new AppStateChecker.DelegateAppStateCheck(IsDeployed);
            AppStateSingleton.Instance.appState.IsDeployedAndUpToDate = new AppStateChecker.DelegateAppStateCheck(IsDeployedAndUpToDate);
            AppStateSingleton.Instance.appState.RefreshBroadcastByCloudPkgId = new AppStateChecker.DelegateRefreshBroadcast(RefreshBroadcastByCloudPkgId);
            // The order here is the order in which RefreshBroadcastByCloudPkgId refreshes the
            // lists.
            appsLists = new List<WpfAppsList.AppsList>() {
                deployedAppsLV,
                libraryAppsLV,
                favoritesAppsLV,
                updateAppsLV
            };
            // Only the deployed list gets the deployed-action handler. The library, favorites and
            // updates lists share libraryAppsLV_AppAction and libraryAppsLV_DownloadEnded.
            deployedAppsLV.AppAction += new EventHandler(deployedAppsLV_AppAction);
            libraryAppsLV.AppAction += new EventHandler(libraryAppsLV_AppAction);
            libraryAppsLV.DownloadEnded += new EventHandler(libraryAppsLV_DownloadEnded);
            favoritesAppsLV.AppAction += new EventHandler(libraryAppsLV_AppAction);
            favoritesAppsLV.DownloadEnded += new EventHandler(libraryAppsLV_DownloadEnded);
            // Only the favorites list reports the end of cache correction. Its handler redraws
            // library and deployed items that are favorites, so their favorite marks catch up.
            favoritesAppsLV.FinishedCacheCorrection += new EventHandler(Favorites_FinishedCacheCorrection);
            // A due time of 0 fires the first tick right away on a pool thread, which can happen
            // before Window_Loaded has run.
            uiTimer = new System.Threading.Timer(
                this.UiProgressTimer_Tick,
                null,
                0,
                uiTimerPeriod);

            // Tray icon
            System.IO.Stream iconStream = System.Windows.Application.GetResourceStream(
                new System.Uri("/ZalveFen;component/Images/LogoBlack16.ico", System.UriKind.Relative)).Stream;
            // Two 16-pixel icons are loaded from the application resources. TrayIconAnimTimer_Tick
            // switches between them while downloads run.
            this.normalTrayIcon = new System.Drawing.Icon(iconStream);
            iconStream = System.Windows.Application.GetResourceStream(
                new System.Uri("/ZalveFen;component/Images/LogoWhite16.ico", System.UriKind.Relative)).Stream;
            this.negativeTrayIcon = new System.Drawing.Icon(iconStream);
            // Created but not started. UiProgressTimer_Tick starts it only while syncing with the
            // tray icon visible.
            this.TrayIconAnimTimer = new System.Windows.Threading.DispatcherTimer();
            this.TrayIconAnimTimer.Interval = new TimeSpan(0, 0, 1);
            this.TrayIconAnimTimer.Tick += new System.EventHandler(TrayIconAnimTimer_Tick);

            updateAppsLV.AppAction += new EventHandler(libraryAppsLV_AppAction);
            updateAppsLV.DownloadEnded += new EventHandler(libraryAppsLV_DownloadEnded);

            // The language button shows the short name of the current UI culture, as set by
            // Application_Startup.
            langBtn.Content = LangItem.FromCulture(Thread.CurrentThread.CurrentUICulture.Name).ShortDisplayName;

            // Captured here, after InitializeComponent, so that the values are the ones the XAML
            // assigned.
            this.gayaWidth = btnDeployed.Width;
            this.gayaHeight = btnDeployed.Height;
            this.gayaFontSize = btnDeployed.FontSize;
            this.gayaThickness = btnDeployed.Margin;
            this.gridGayaBtnsMargin = gridGayaBtns.Margin;
            this.gridLogoWidth = gridLogo.Width;
            this.myBoxWidth = myBox.Width;
            this.myBoxHeight = myBox.Height;
            // If the settings cannot be read, the regular layout is used.
            try { this.miniMode = Evtelio.Client.Properties.Settings.Default.MiniMode; }
            catch { this.miniMode = false; }
            // Applies the saved bounds first, so that the fit check below sees the size that was
            // actually restored.
            LoadWinSize();

            // Fit the window into the screen's working area if needed
            System.Drawing.Rectangle r = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // Both dimensions are replaced when either one overflows. For example, a 1366x728
            // working area with a stored height of 900 gives a 1326x688 window at (20,20).
            if (r.Width < this.Width || r.Height < this.Height) {
                this.Width = r.Width - 40;
                this.Height = r.Height - 40;
                this.Left = 20;
                this.Top = 20;
            }
		}

		/// <summary>
		/// Finishes startup once the window has loaded: proxy authentication, version label,
		/// downloader extensions, background login, the first list refreshes, the initial tab, and
		/// closing the splash screen.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e) 
		{       
			// Auth to proxy server if needed
            Evtelio.Client.ProxyAuth.AuthIfNeeded();

            // Get own version
            MyExeName = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string MyAppVirtDllPath = Path.Combine(MyExeName, "AppVirtDll.dll");  
            MyExeName = Path.Combine(MyExeName, "ZalveFen.exe");
            try {
                // A missing or unreadable DLL leaves MyVersion null and the label empty.
                MyVersion = Utils.PeVersion(MyAppVirtDllPath);
            } catch { }
            lblVersion.Text = MyVersion;

            // Setup MyDownloader
            myDownloaderExtensions = new System.Collections.Generic.List<MyDownloader.Core.Extensions.IExtension>();
            myDownloaderExtensions.Add(new MyDownloader.Core.UI.CoreExtention());
            myDownloaderExtensions.Add(new MyDownloader.Extension.Protocols.HttpFtpProtocolExtension());
            // Only extensions that implement IInitializable get Init. The others need no setup
            // step.
            for (int i = 0; i < myDownloaderExtensions.Count; ++i) {
                if (myDownloaderExtensions[i] is MyDownloader.Core.Extensions.IInitializable)
                    ((MyDownloader.Core.Extensions.IInitializable)myDownloaderExtensions[i]).Init();
            }
            
            // Setup login
            LoginSingleton.LoginStatusChanged += new EventHandler(LoginStatusChanged);
            // A background login is tried only when a user name was saved earlier. Otherwise the
            // user stays logged out until they sign in.
            if (!String.IsNullOrEmpty(LoginSingleton.UserName())) {
                Thread asyncTryLogin = new Thread(new ThreadStart(AsyncTryLogin));
                asyncTryLogin.Start();
            }
            // Draws the current login state right away. AsyncTryLogin redraws it once it has
            // marked the login as in progress.
            RefreshLoginDisplay();

            // Start UI refreshers
            this.AsyncRefreshers(true, false, false, true);
            // Starts on the deployed tab. The first deployed refresh may move to the library tab
            // when nothing is deployed.
            GayaTabSelect(deployedTab, btnDeployed);

            // Splash done
			Evtelio.Client.Splash.Splasher.Splash.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { Evtelio.Client.Splash.Splasher.Splash.Close(); }));
		}

		/// <summary>
		/// Runs at application startup, before the main window: it applies the saved culture,
		/// raises the HTTP connection limit and handles the stream-builder command-line mode.
		/// </summary>
		public static void Application_Startup(object sender, StartupEventArgs _e)
		{
            // The culture must be loaded before any localized window is created, so that the first
            // window is already translated.
            LangUtils.LoadCulture();
            Infralution.Localization.Wpf.CultureManager.UICulture = Thread.CurrentThread.CurrentUICulture;
            // Raises the default per-host connection limit of System.Net to 150, so that many
            // parallel downloads from the same server are not queued.
            System.Net.ServicePointManager.DefaultConnectionLimit = 150;

            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the executable path. When args[1] is -StreamBuilder (any case), the
            // stream builder dialog opens with the optional file in args[2], and the process then
            // exits with code 0, so the main window is never shown.
            if (args.Count() >= 2 && args[1].Equals("-StreamBuilder", StringComparison.InvariantCultureIgnoreCase)) {
                string fn = "";
                if (args.Count() >= 3)
                    fn = args[2];
                var sbForm = new StreamingBuilderForm() { FileName = fn };
                sbForm.ShowDialog();
                Environment.Exit(0);
            }
		}

        /// <summary>
        /// Blurs the caption shadow polyline with radius 8 and makes it visible. The constructor
        /// calls this inside a try, so the shadow stays hidden if this fails.
        /// </summary>
        private void PolylineShadow()
        {
            BlurEffect myBlur = new BlurEffect();
            myBlur.Radius = 8;
            this.polylineCaptionShadow.Effect = myBlur;
            this.polylineCaptionShadow.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// After the favorites list is reconciled with the server, finds library and deployed items
        /// whose CloudPkgId is also in favorites and forces them to redraw, so that their favorite
        /// state is current. Each pass scans the whole favorites list, so the cost grows with both
        /// list sizes.
        /// </summary>
        private void Favorites_FinishedCacheCorrection(object sender, EventArgs e)
        {
            // The library mirror is shared with worker-thread callbacks, so it is walked under its
            // lock.
            lock (this.libraryApps) {
                foreach (AppItem ai in this.libraryApps) {
                    if (favoritesAppsLV.DataList.Where(n => n.CloudPkgId == ai.CloudPkgId).Count() != 0) {
                        libraryAppsLV.ForceRefreshByCloudPkgId(ai.CloudPkgId, false);
                    }
                }
            }
            // WpfCacheCorrection raises this handler through the Dispatcher, so the deployed list
            // is read on the UI thread.
            foreach (AppItem ai in deployedAppsLV.DataList) {
                if (favoritesAppsLV.DataList.Where(n => n.CloudPkgId == ai.CloudPkgId).Count() != 0) {
                    deployedAppsLV.ForceRefreshByCloudPkgId(ai.CloudPkgId, false);
                }
            }
        }

        /// <summary>
        /// Starts downloading every favorite that is not deployed or not current, but only when the
        /// account enables auto-download of favorites.
        /// </summary>
        private void FavoritesDownloadNewAndUpdated()
        {
            Login login = LoginSingleton.Instance.login;
            bool autoDownload = false;
            // The logged-in state and the account settings are read together under the login lock,
            // so they stay consistent with each other.
            lock (login.Lock) {
                if (login.isLoggedIn)
                    autoDownload = login.accountInfo.ClientSettings.AutoDownloadMyApps;
            }
            // deployedAppsReady is needed because IsDeployedAndUpToDate searches deployedAppsLV.
            // During a rebuild that list is partly empty, and every favorite would look missing.
            if (autoDownload && deployedAppsReady) {
                bool check = false;
                // One non-current favorite is enough to start the download call, so the scan stops
                // at the first one.
                foreach (AppItem ai in favoritesAppsLV.DataList) {
                    if (!AppStateSingleton.IsDeployedAndUpToDate(ai)) {
                        check = true;
                        break;
                    }
                }
                if (check) {
                    favoritesAppsLV.DownloadAllNonUpToDate(5);
                }
            }
        }

        private delegate void DelegateAsyncRefreshers(bool deployed, bool favorites, bool updates, bool library);
        /// <summary>
        /// Starts one new thread for each requested refresh and does not wait for any of them, so
        /// the refreshes run at the same time and finish in any order.
        /// </summary>
        private void AsyncRefreshers(bool deployed, bool favorites, bool updates, bool library)
        {
            Thread t;
            if (deployed) {
                t = new System.Threading.Thread(new ParameterizedThreadStart(RefreshDeployedApps));
                t.Start(false);
            }
            // The update check is skipped silently while the deployed list is being rebuilt. The
            // snapshot array is taken here on the calling thread, so the worker never walks the
            // live list.
            if (updates && deployedAppsReady) {
                t = new System.Threading.Thread(new ParameterizedThreadStart(RefreshUpdateApps));
                AppItem[] deployedAppItems = deployedAppsLV.DataList.ToArray();
                t.Start(deployedAppItems);
            }
            if (favorites) {
                // Favorites are cleared even when no one is logged in, which is how a logout
                // empties the favorites view.
                favoritesAppsLV.DataList.Clear();
                if (LoginSingleton.IsLoggedIn()) {
                    t = new System.Threading.Thread(new ParameterizedThreadStart(RefreshLibraryApps));
                    t.Start(LoginSingleton.UserName());
                }
            }
            if (library) {
                // The library mirror is emptied here because DisplayLibraryApps only appends to
                // it.
                libraryApps.Clear();
                t = new System.Threading.Thread(new ParameterizedThreadStart(RefreshLibraryApps));
                // The string "Public" makes RefreshLibraryApps fill the library list. The user
                // name passed above makes it fill favorites.
                t.Start("Public");
            }
        }

        /// <summary>
        /// Matches only by CloudPkgId. An item without one never counts as a favorite.
        /// </summary>
        private bool IsFavorite(AppItem appItem)
        {
            if (String.IsNullOrEmpty(appItem.CloudPkgId))
                return false;
            var query = favoritesAppsLV.DataList.Where(
                n => !String.IsNullOrEmpty(n.CloudPkgId) && n.CloudPkgId == appItem.CloudPkgId);
            return (query.Count() == 0) ? false : true;
        }

        /// <summary>
        /// True when some deployed item has the same non-empty CloudPkgId. Items without a
        /// CloudPkgId return false at once.
        /// </summary>
        private bool IsDeployed(AppItem appItem)
        {
            if (String.IsNullOrEmpty(appItem.CloudPkgId))
                return false;
            IEnumerable<AppItem> query;
            if (!String.IsNullOrEmpty(appItem.CloudPkgId))
                query = deployedAppsLV.DataList.Where(
                    n => !String.IsNullOrEmpty(n.CloudPkgId) && n.CloudPkgId == appItem.CloudPkgId);
            else
                query = deployedAppsLV.DataList.Where(
                    n => !String.IsNullOrEmpty(n.AppID) && n.AppID.Equals(appItem.AppID, StringComparison.InvariantCultureIgnoreCase));
            return (query.Count() == 0) ? false : true;
        }

        /// <summary>
        /// Decides whether a library item's package is present locally in the same build.
        /// FavoritesDownloadNewAndUpdated downloads only the items for which this returns false.
        /// </summary>
        private bool IsDeployedAndUpToDate(AppItem appItem)
        {
            if (String.IsNullOrEmpty(appItem.CloudPkgId))
                return false;
            // Looks for a deployed entry with the same AppID, ignoring case. If that entry carries
            // a different non-empty CloudPkgId, the method returns true, so the item counts as
            // current and is not downloaded.
            IEnumerable<AppItem> query = deployedAppsLV.DataList.Where(
                n => n.AppID.Equals(appItem.AppID, StringComparison.InvariantCultureIgnoreCase));
            if (query.Count() != 0 && !String.IsNullOrEmpty(query.First().CloudPkgId)) {
                if (query.First().CloudPkgId != appItem.CloudPkgId)
                    return true;
            }
            // CloudPkgId is never empty here because of the early return, so the branch depends on
            // BuildUid. For example, deployed build b1 against library build b2 finds no match and
            // returns false, which marks the item for download.
            if (!String.IsNullOrEmpty(appItem.CloudPkgId) && !String.IsNullOrEmpty(appItem.BuildUid)) {
                query = deployedAppsLV.DataList.Where(
                    n => !String.IsNullOrEmpty(n.CloudPkgId) && n.CloudPkgId == appItem.CloudPkgId 
                    && !String.IsNullOrEmpty(n.BuildUid) && n.BuildUid == appItem.BuildUid);
            }
            else {
                query = deployedAppsLV.DataList.Where(
                    n => !String.IsNullOrEmpty(n.AppID) && n.AppID.Equals(appItem.AppID, StringComparison.InvariantCultureIgnoreCase));
            }
            return (query.Count() == 0) ? false : true;
        }

        /// <summary>
        /// Copies the list so that adding the MyBox dialog's list does not change the appsLists
        /// field.
        /// </summary>
        private void RefreshBroadcastByCloudPkgId(string cloudPkgId)
        {
            List<WpfAppsList.AppsList> lists = new List<WpfAppsList.AppsList>(appsLists);
            if (this.favoritesWin != null)
                lists.Add(this.favoritesWin.appsList);
            foreach (WpfAppsList.AppsList lv in lists)
                lv.ForceRefreshByCloudPkgId(cloudPkgId, false);
        }

        /// <summary>
        /// Adds a deployed item to the list, or replaces entries with the same AppID, and
        /// optionally tells the other views that this package changed.
        /// </summary>
        public void AddDeployedAppItem(WpfAppsList.AppsList appsList, DeployedAppItem appItem, bool listRefresh)
        {
            // Two fixed AppID values, compared case-sensitively, are never listed.
            if (appItem.AppID.Equals("Evtelio") || appItem.AppID.Equals("Evtelio Agent"))
                return;
            // The icon is extracted again from the carrier executable each time an item is added
            // or replaced.
            appItem.Image = PeFile.PeIcon.LoadPeIcon(appItem.CarrierExeName);
            bool found = false;
            // The loop does not stop at the first hit, so every entry with the same AppID
            // (case-sensitive here) is replaced by the same new object.
            for (int i = 0; i < appsList.DataList.Count; ++i) {
                if (appsList.DataList[i].AppID.Equals(appItem.AppID)) {
                    found = true;
                    appsList.DataList[i] = appItem;
                }
            }
            if (!found)
                appsList.DataList.Add(appItem);
            // Bulk reloads pass listRefresh = true, so no broadcast is sent for each item. A
            // single addition, such as a finished download, passes false, so the library,
            // favorites and updates views redraw that package's state.
            if (!listRefresh && !String.IsNullOrEmpty(appItem.CloudPkgId))
                RefreshBroadcastByCloudPkgId(appItem.CloudPkgId);
        }

        /// <summary>
        /// Registers the carrier executables found in the current download folder once per folder.
        /// A DWORD value named after the folder path, under a per-user registry key, records that
        /// this was done.
        /// </summary>
        private void RegisterDownloadDirIfNeeded()
        {
            bool found = false;
            string downloadDir = AppsList.GetDownloadDir();
            try {
                // When the key does not exist, OpenSubKey returns null and the GetValue call
                // throws. The outer catch absorbs that, found stays false, and registration goes
                // ahead.
                RegistryKey key1 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Evtelio\RegisteredDownloadDirs");
                try {
                    object valObj = key1.GetValue(downloadDir);
                    if (valObj != null) { found = true; }
                }
                finally {
                    key1.Close();
                }
            }
            catch { }
            if (!found) {
                try {
                    // Register all deployed app carrier .exe in the dir, this way the uninstaller won't work when the app is in this dir
                    DirectoryInfo di = new DirectoryInfo(downloadDir);
                    // Only files that match the carrier-executable pattern directly in this folder
                    // are registered. Subfolders are not searched.
                    FileInfo[] files = di.GetFiles("*.evtelio.exe");
                    foreach (FileInfo fi in files)
                    {
                        int exitCode = 0;
                        // Each carrier runs with -quiet -register, and its exit code is ignored.
                        Utils.ExecProg(fi.FullName, "-quiet -register", ref exitCode, true);
                    }
                }
                catch { }
                try {
                    // CreateSubKey creates the key or opens it if it exists. The folder is marked
                    // even if some registrations above failed, because this block does not depend
                    // on them.
                    RegistryKey key2 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Evtelio\RegisteredDownloadDirs");
                    try {
                        key2.SetValue(downloadDir, 1, RegistryValueKind.DWord);
                        found = true;
                    }
                    finally {
                        key2.Close();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs on a worker thread. It rebuilds the deployed list when the registry subkey count
        /// changes, then updates the empty label and running states and restores the page on the UI
        /// thread.
        /// </summary>
        private void RefreshDeployedApps(object data)
        {
            // AsyncRefreshers always passes false, so a reload happens only when the count
            // changes.
            bool resetCache = (bool)data;
            int newLastHash = UiRefreshHash.HashDeployedApps();
            // -999 means no page was saved. The page is saved and restored only when a reload
            // happened.
            int savedCurPage = -999;
            // Copied and cleared together, so that only the first call in the process can switch
            // tabs.
            bool _firstRefreshDeployed = this.firstRefreshDeployed;
            this.firstRefreshDeployed = false;
            // For example, when the registry still has 7 subkeys and the last count was 7, the
            // reload is skipped, but the UI step below still refreshes running state.
            if (newLastHash != deployedAppsLastHash || resetCache)
            {
                deployedAppsLastHash = newLastHash;
                if (this.registerDownloadDirIfNeeded) {
                    this.registerDownloadDirIfNeeded = false;
                    // Runs before the deployed apps are listed, so that carriers it registers can
                    // show up in this same pass.
                    RegisterDownloadDirIfNeeded();
                }
                List<VirtPackageAPI.DeployedApp> deployedApps = VirtPackageAPI.VirtPackage.DeployedApps();
                // Setting CurPage to -1 before clearing, and restoring a real page later, follows
                // the same pattern as DisplayLibraryApps and DisplayUpdateApps.
                deployedAppsLV.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                    savedCurPage = deployedAppsLV.CurPage;
                    deployedAppsLV.CurPage = -1;
                    deployedAppsLV.DataList.Clear();
                }));
                // Dependent features pause until the rebuild below is complete.
                deployedAppsReady = false;
                foreach (VirtPackageAPI.DeployedApp dApp in deployedApps)
                {
                    // Entries whose carrier executable no longer exists on disk are left out of
                    // the list.
                    if (!File.Exists(dApp.CarrierExeName))
                        continue;
                    DeployedAppItem appItem = DeployedAppItem.FromDeployedApp(dApp);
                    // Each item is added in its own Dispatcher.Invoke, so the list fills up one
                    // item at a time while this thread works.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        { AddDeployedAppItem(deployedAppsLV, appItem, true); }
                    ));
                }
                deployedAppsReady = true;
                deployedAppsLastHash = newLastHash;
                // Forces ShowRunningApps to recompute states for the freshly created items, even
                // if the set of running processes has not changed.
                resetCache = true;
            }
            
            // Runs on every call, including those that skipped the reload.
            deployedAppsLV.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                AppsList lv = deployedAppsLV;
                lv.EmptyLbl.Text = (lv.DataList.Count == 0) ?
                    Evtelio.Client.Lang.ZalveFen.noLocalApps : "";
                ShowRunningApps(resetCache);
                if (savedCurPage != -999)
                    deployedAppsLV.CurPage = savedCurPage;

                // Only on the first refresh, and only when the list control shows no items, does
                // the view move to the library tab so that a new user sees something to install.
                if (_firstRefreshDeployed && lv.ItemsControl.Items.Count == 0) {
                    btnDeployed.Pushed = false;
                    GayaTabSelect(libraryTab, btnLibrary);
                }
            }));  
        }

        /// <summary>
        /// Flies the item's image to the MyBox (add) or from the MyBox toward the right edge at
        /// half the root grid's height (remove), by rewriting the key frames of the OnAddToMyBox
        /// storyboard. Children[1] must animate X and children[2] Y, each with two spline key
        /// frames for the start and end values. For a removal with an 800x600 root grid, the target
        /// is (800,300).
        /// </summary>
        private void MyBoxAnimateFile(bool add, WpfAppsList.AppsList appsList, AppsListItem item, ImageSource imageSource)
        {
            myBoxAnimateImage.Source = imageSource;
            myBoxAnimateImage.Visibility = System.Windows.Visibility.Visible;
            // Both points are converted to window coordinates, so start and end share one
            // reference frame.
            Point itemPos = item.TranslatePoint(new Point(0, 0), this);
            Point myBoxPos = myBox.TranslatePoint(new Point(0, 0), this);
            Storyboard sb = (Storyboard)this.TryFindResource("OnAddToMyBox");
            double left, top, right, bottom;
            if (add) {
                left = itemPos.X;
                top = itemPos.Y;
                right = myBoxPos.X;
                bottom = myBoxPos.Y;
            }
            else {
                left = myBoxPos.X;
                top = myBoxPos.Y;
                right = this.RootGrid.RenderSize.Width;
                bottom = (this.RootGrid.RenderSize.Height * 2 / 4);
            }

            DoubleAnimationUsingKeyFrames da = sb.Children[1] as DoubleAnimationUsingKeyFrames;
            SplineDoubleKeyFrame skf = da.KeyFrames[0] as SplineDoubleKeyFrame;
            skf.Value = left;
            skf = da.KeyFrames[1] as SplineDoubleKeyFrame;
            skf.Value = right;

            da = sb.Children[2] as DoubleAnimationUsingKeyFrames;
            skf = da.KeyFrames[0] as SplineDoubleKeyFrame;
            skf.Value = top;
            skf = da.KeyFrames[1] as SplineDoubleKeyFrame;
            skf.Value = bottom;

            sb.Begin(this, false);
        }

        /// <summary>
        /// Runs on the UI thread. It sets IsRunning and IntegrationMode on each deployed item from
        /// the current set of running virtual apps, but only when that set changed or a reset was
        /// requested.
        /// </summary>
        private void ShowRunningApps(bool resetCache)
        {
            // During a rebuild the deployed list is partial, so the pass waits for the next call.
            if (!deployedAppsReady)
                return;
            List<VirtPackage.RunningApp> runningApps = rae.GetRunningApps();
            string newRunningAppsLastHash = UiRefreshHash.HashRunningApps(runningApps);
            // The hash is stored before the pass, so the next call with the same set of processes
            // does nothing unless resetCache is true.
            if (newRunningAppsLastHash != runningAppsLastHash || resetCache)
            {
                runningAppsLastHash = newRunningAppsLastHash;                
                foreach (AppItem appItem in deployedAppsLV.DataList)
                {
                    // AppID matching ignores case. Only the first running entry per AppID is used.
                    var query = runningApps.Where(n => n.AppID.Equals(appItem.AppID, StringComparison.InvariantCultureIgnoreCase));
                    AppIntegrationMode integrationMode = AppIntegrationMode.Nonintegrated;
                    // The integration mode starts from the item's stored state and is replaced
                    // only for temporarily integrated running apps.
                    if (appItem is DeployedAppItem && ((DeployedAppItem)appItem).IsIntegrated())
                        integrationMode = AppIntegrationMode.Integrated;
                    if (query.Count() > 0) {
                        VirtPackage.RunningApp ra = query.First();
                        bool virt = false;
                        // A nonzero result marks the app as temporarily integrated. IsRunning then
                        // takes the value written to virt instead of true.
                        int raIntMode = ra.GetVintegrationMode(ref virt);
                        if (raIntMode != 0) {
                            integrationMode = AppIntegrationMode.Temporarily;
                            appItem.IsRunning = virt;
                        }
                        else
                            appItem.IsRunning = true;
                    }
                    else 
                        appItem.IsRunning = false;
                    appItem.IntegrationMode = integrationMode;
                }
            }
        }

        /// <summary>
        /// Cheap change detectors that let the periodic refresh skip work when nothing changed.
        /// </summary>
        private class UiRefreshHash {
            /// <summary>
            /// Opened read-only once, when the class is first used, and kept open. SubKeyCount is
            /// queried each time HashDeployedApps is called.
            /// </summary>
            private static Microsoft.Win32.RegistryKey vosReadRegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\VOS", false);
            /// <summary>
            /// Builds a text such as "A:10,12,B:7," from each AppID and its process IDs. Order
            /// matters, so the same apps listed in another order count as a change.
            /// </summary>
            public static string HashRunningApps(List<VirtPackage.RunningApp> runningApps) {
                string strHash = "";
                foreach (VirtPackage.RunningApp ra in runningApps) {
                    strHash += ra.AppID + ":";
                    foreach (VirtPackage.VIRT_PROCESS proc in ra.Processes)
                        strHash += proc.PID + ",";
                }
                return strHash.GetHashCode().ToString();
            }
            /// <summary>
            /// Only the number of subkeys counts. Replacing one app with another keeps the count
            /// and triggers no reload until the count is reset by F5 or a login change.
            /// </summary>
            public static int HashDeployedApps() {
                return vosReadRegKey.SubKeyCount;
            }
        }

        /// <summary>
        /// Runs on a worker thread with a snapshot of the deployed items. It asks the service for
        /// the library records of their CloudPkgIds and shows the entries whose build and version
        /// differ.
        /// </summary>
        public void RefreshUpdateApps(object data)
        {
            if (inRefreshUpdateApps)
                return;
            inRefreshUpdateApps = true;
            try {
                List<UpdateAppItem> updateAppItems = new List<UpdateAppItem>();
                // When logged out, an empty array is displayed, which also sets the updates
                // counter to 0.
                if (!LoginSingleton.IsLoggedIn()) {
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => 
                        { DisplayUpdateApps(updateAppItems.ToArray()); }));
                    return;
                }

                // Every item in the snapshot is a DeployedAppItem, because AddDeployedAppItem only
                // adds that type, so the casts below hold.
                var deployedAppItems = (AppItem[])data;
                try {
                    AppsView.EvtelioOnlineSvc.App[] libApps = null;
                    using (AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient client = new AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient()) {
                        List<string> pkgIds = new List<string>();
                        foreach (AppItem appItemInner in deployedAppItems) {
                            DeployedAppItem appItem = (DeployedAppItem)appItemInner;
                            if (!String.IsNullOrEmpty(appItem.CloudPkgId))
                                pkgIds.Add(appItem.CloudPkgId);
                        }
                        // All package IDs go to the server in a single request.
                        libApps = client.LibraryAppsById(LoginSingleton.UserName(), LoginSingleton.Password(), pkgIds.ToArray());
                    }
                    // A null reply returns without touching the UI. The finally block still clears
                    // the guard.
                    if (libApps == null)
                        return;
                    foreach (AppItem appItemInner in deployedAppItems) {
                        DeployedAppItem appItem = (DeployedAppItem)appItemInner;
                        if (!String.IsNullOrEmpty(appItem.CloudPkgId)) {
                            var query = libApps.Where(n => n.PkgId == appItem.CloudPkgId);
                            if (query.Count() > 0) {
                                AppsView.EvtelioOnlineSvc.App libApp = query.First();
                                // An entry is listed when BuildUid differs and either both
                                // versions are empty or the versions differ. For example, b1
                                // against b2 with versions 1.0 and 1.1 is listed, but with 1.0 on
                                // both sides it is not.
                                if (libApp.BuildUid != appItem.BuildUid) {
                                    if ((String.IsNullOrEmpty(libApp.Version) && String.IsNullOrEmpty(appItem.Version))
                                        || (libApp.Version != appItem.Version)) {
                                        UpdateAppItem updateAppItem = UpdateAppItem.FromLibApp(libApp, libApp.Category);
                                        updateAppItem.deployedAppItem = appItem;
                                        updateAppItems.Add(updateAppItem);
                                    }
                                }
                            }
                        }
                    }
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => 
                        { DisplayUpdateApps(updateAppItems.ToArray()); }));
                }
                catch (Exception ex) {
                    // The message box is shown directly from this worker thread.
                    if (ex is System.ServiceModel.EndpointNotFoundException)
                        System.Windows.MessageBox.Show(Evtelio.Messages.FailedUpdateCheckServerUnavailable);
                    else
                        System.Windows.MessageBox.Show(Evtelio.Messages.FailedUpdateCheck + "\n" + ex.Message);
                    return;
                }
            } finally { inRefreshUpdateApps = false; }
        }

        /// <summary>
        /// Downloads the public library cache archive into memory, opens it as an OPC package with
        /// System.IO.Packaging, and writes each part under the application folder. A part URI such
        /// as /a/b.icon becomes a\b.icon.
        /// </summary>
        private void DeployPublicLibCache()
        {
            // Cleared first, so the seed is tried once per run even when the download fails.
            this.deployPublicLibCache = false;
            try {
                WebClient wc = new WebClient();
                byte[] byteArray = wc.DownloadData(@"https://storage.vendor.example/libcaches/Public.zip");
                MemoryStream ms = new MemoryStream(byteArray);
                // Recreated in case the folder was removed after the constructor ran.
                try { Directory.CreateDirectory(Path.Combine(Utils.MyPath(), "LibCache.Icons")); } catch { }
                using (Package package = System.IO.Packaging.Package.Open(ms, FileMode.Open, FileAccess.Read)) {
                    foreach (PackagePart part in package.GetParts()) { 
                        string myRoot = Utils.MyPath();
                        string filePath = Path.Combine(myRoot, part.Uri.ToString().Replace('/', '\\').Trim('\\'));
                        // Parts whose resolved path falls outside the application folder are
                        // skipped.
                        if (!IsPathInsideDir(filePath, myRoot))
                            continue;
                        // Any exception ends the whole loop through the outer catch, so later
                        // parts are not written.
                        using (Stream s1 = part.GetStream(FileMode.Open, FileAccess.Read))
                        using (Stream s2 = File.OpenWrite(filePath)) {
                            Utils.CopyStream(s1, s2);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves both paths to full form and checks that the path starts with the base folder
        /// plus a separator, ignoring case. The added separator keeps C:\AppData\x from matching
        /// base C:\App. An empty base means the current directory, and the base folder itself
        /// returns false.
        /// </summary>
        private static bool IsPathInsideDir(string path, string baseDir)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on a worker thread. It fills the library list for "Public" and the favorites list
        /// for any other name, using the local cache file when it loads and the service otherwise,
        /// then fetches missing thumbnails.
        /// </summary>
        private void RefreshLibraryApps(object data)
        {
            string libraryName = (string)data;
            bool isPublic = libraryName.Equals("Public", StringComparison.InvariantCultureIgnoreCase);
            AppsList appsList = isPublic ? this.libraryAppsLV : this.favoritesAppsLV;
            // Shows the loading text while the data is gathered.
            appsList.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => 
                { appsList.EmptyLbl.Text = Evtelio.Client.Lang.ZalveFen.loadingWait; }));
            // On the first run, the public cache is seeded from the server before the cache file
            // is looked for.
            if (isPublic && deployPublicLibCache)
                DeployPublicLibCache();
            LibraryAppItem[] appItems = null;
            // The cache file is named LibCache. followed by the library name, in the application
            // folder.
            string cacheFile = Path.Combine(Utils.MyPath(), "LibCache." + libraryName);
            bool cacheExists = false;
            if (String.IsNullOrEmpty(libraryName))
                return;
            // A file that fails to load (null) is treated as no cache, and the data is then
            // fetched from the service.
            if (File.Exists(cacheFile)) {
                appItems = LibraryAppItem.LoadObjects(cacheFile);
                cacheExists = (appItems != null);
            }
            if (!cacheExists) {
                try {
                    AppsView.EvtelioOnlineSvc.App[] libApps = null;    
                    using (AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient client = new AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient()) {
                        string userName;
                        string password;
                        LoginSingleton.GetUserNamePassword(out userName, out password);
                        // The public library is requested with an empty third argument. Favorites
                        // come from LibraryMyApps with the same credentials.
                        if (isPublic)
                            libApps = client.LibraryApps(userName, password, "");
                        else
                            libApps = client.LibraryMyApps(userName, password);
                    }
                    if (libApps == null)
                        return;
                    // The third argument is true only for favorites.
                    appItems = LibraryAppItem.FromLibApps(libApps, null, isPublic ? false : true);
                    if (!String.IsNullOrEmpty(libraryName)) {
                        LibraryAppItem.SaveObjects(Path.Combine(Utils.MyPath(), "LibCache." + libraryName), appItems);
                    }
                } catch (Exception ex) {
                    if (ex is System.ServiceModel.EndpointNotFoundException)
                        System.Windows.MessageBox.Show(Evtelio.Messages.FailedLibRetrieveServerUnavailable);
                    else
                        System.Windows.MessageBox.Show(Evtelio.Messages.FailedLibRetrieve + "\n" + ex.Message);
                    return;
                }
            }

            // Thumbnails are cached as <CloudPkgId>.icon. Items that already have a file are
            // skipped here, and those items do not get Image set by this loop.
            foreach (LibraryAppItem appItem in appItems) { 
                string thumbName = Path.Combine(Utils.MyPath(), "LibCache.Icons\\" + appItem.CloudPkgId + ".icon");
                if (File.Exists(thumbName))
                    continue;
                // Save thumbnail icon to cache
                try {
                    // The file name comes from a package ID, so names that resolve outside the
                    // icon folder are skipped.
                    if (!IsPathInsideDir(thumbName, Path.Combine(Utils.MyPath(), "LibCache.Icons")))
                        continue;
                    WebClient wc = new WebClient();
                    byte[] byteArray = wc.DownloadData(appItem.ImageUrl);
                    MemoryStream ms = new MemoryStream(byteArray);			
                    System.Drawing.Image img = System.Drawing.Image.FromStream(ms);
                    img.Save(thumbName);
                    // The downloaded image is saved to the cache and also set on the item. A
                    // failure affects only this item.
                    appItem.Image = img;
                }
                catch {}
            }
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { DisplayLibraryApps(appsList, appItems, libraryName); }));
            // Data that came from the cache is checked against the server on another thread.
            // Freshly fetched data needs no check.
            if (cacheExists) {
                Thread t = new Thread(new ParameterizedThreadStart(WpfCacheCorrection));
                t.Start(new WpfCacheCorrectionParams() { 
                    lv = appsList,
                    appItems = appItems,
                    libraryName = libraryName
                });
            }
        }

        /// <summary>
        /// Bundles the list, its items and the library name into the single object a
        /// ParameterizedThreadStart can take.
        /// </summary>
        public class WpfCacheCorrectionParams {
            public AppsList lv;
            public AppItem[] appItems;
            public string libraryName;
        }

        /// <summary>
        /// Runs on a worker thread. It compares the cached items with the server's current list,
        /// rewrites the cache and patches the list when anything was added, removed or changed,
        /// then raises the list's FinishedCacheCorrection on the UI thread.
        /// </summary>
        public void WpfCacheCorrection(object param)
        {
            WpfCacheCorrectionParams wpfCacheCorrectionParams = (WpfCacheCorrectionParams)param;
            bool changed = false;

            AppItem[] appItems = wpfCacheCorrectionParams.appItems;
            AppsList lv = wpfCacheCorrectionParams.lv;
            bool isPublic = lv == this.libraryAppsLV;

            AppsView.EvtelioOnlineSvc.App[] onlineApps;
            try {
                using (AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient client = new AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient()) {
                    string userName, password;
                    LoginSingleton.GetUserNamePassword(out userName, out password);
                    // The public list here comes from LibraryPublicApps, which takes no
                    // credentials.
                    if (isPublic)
                        onlineApps = client.LibraryPublicApps();
                    else
                        onlineApps = client.LibraryMyApps(userName, password);
                }
            }
            catch { return; }
            
            List<AppsView.EvtelioOnlineSvc.App> newOnlineApps = new List<AppsView.EvtelioOnlineSvc.App>();
            List<AppItem> removedOnlineApps = new List<AppItem>();
            List<AppsView.EvtelioOnlineSvc.App> updatedOnlineApps = new List<AppsView.EvtelioOnlineSvc.App>();
            // Find new online apps which needs to be added
            foreach (AppsView.EvtelioOnlineSvc.App onlineApp in onlineApps) {
                // An online package whose PkgId has no cached item is new.
                var query = appItems.Where(n => n.CloudPkgId == onlineApp.PkgId);
                if (query.Count() == 0) {
                    newOnlineApps.Add(onlineApp);
                    changed = true;
                }
            }
            // Find cached apps which were removed or updated online
            foreach (AppItem appItem in appItems) {
                // Only LibraryAppItem entries are checked for removal or change. A change is a
                // different BuildUid or a different Version.
                if (appItem is LibraryAppItem) {
                    IEnumerable<AppsView.EvtelioOnlineSvc.App> query = onlineApps.Where(n => n.PkgId == appItem.CloudPkgId);
                    if (query.Count() == 0) {
                        removedOnlineApps.Add(appItem);
                        changed = true;
                    }
                    else if (query.First().BuildUid != appItem.BuildUid || query.First().Version != appItem.Version) {
                        updatedOnlineApps.Add(query.First());
                        changed = true;
                    }
                }
            }

            if (changed) {
                // Save to cache
                string cacheFile = Path.Combine(Utils.MyPath(), AppsListItem.CacheRoot(wpfCacheCorrectionParams.libraryName));
                var onlineAppItems = LibraryAppItem.FromLibApps(onlineApps);
                LibraryAppItem.SaveObjects(cacheFile, onlineAppItems);
                // Update UI
                lv.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                    this.WpfCacheCorrectionUi(lv, newOnlineApps, removedOnlineApps, updatedOnlineApps);
                }));
            }
            
            // Refresh favorites
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { lv.OnFinishedCacheCorrection(lv, new EventArgs()); }));
        }

        /// <summary>
        /// Adds to the list and, for the library list, also to the libraryApps mirror under its
        /// lock.
        /// </summary>
        private void AddAppItem(WpfAppsList.AppsList lv, AppItem appItem) {
            lv.DataList.Add(appItem);
            if (lv == this.libraryAppsLV) {
                lock (this.libraryApps) {
                    this.libraryApps.Add(appItem);
                }
            }
        }

        private void RemoveAppItemByCloudPkgId(WpfAppsList.AppsList lv, AppItem appItem) {
            // Walking backward lets RemoveAt run without skipping items, so every entry with the
            // matching CloudPkgId is removed.
            for (int i = lv.DataList.Count - 1; i >= 0; i--) {
                if (lv.DataList[i].CloudPkgId == appItem.CloudPkgId)
                    lv.DataList.RemoveAt(i);
            }
            if (lv == this.libraryAppsLV) {
                lock (this.libraryApps) {
                    for (int i = this.libraryApps.Count - 1; i >= 0; i--) {
                        if (this.libraryApps[i].CloudPkgId == appItem.CloudPkgId)
                            this.libraryApps.RemoveAt(i);
                    }
                }
            }
        }

        private delegate void DelegateWpfCacheCorrectionUi(
            AppsList lv,
            List<AppsView.EvtelioOnlineSvc.App> newOnlineApps, 
            List<AppItem> removedOnlineApps, 
            List<AppsView.EvtelioOnlineSvc.App> updatedOnlineApps);

        /// <summary>
        /// Applies the corrections on the UI thread: it adds new items, removes vanished ones, and
        /// replaces changed ones in the list and, for the library list, in the mirror.
        /// </summary>
        private void WpfCacheCorrectionUi(AppsList lv,
            List<AppsView.EvtelioOnlineSvc.App> newOnlineApps,
            List<AppItem> removedOnlineApps,
            List<AppsView.EvtelioOnlineSvc.App> updatedOnlineApps
            )
        {
            bool isPublic = lv == this.libraryAppsLV;
            LibraryAppItem[] appItems;
            if (isPublic)
                appItems = LibraryAppItem.FromLibApps(newOnlineApps.ToArray());
            else
                appItems = LibraryAppItem.FromLibApps(newOnlineApps.ToArray(), !isPublic);
            foreach (LibraryAppItem appItem in appItems) {
                this.AddAppItem(lv, appItem);
            }

            foreach (AppItem appItem in removedOnlineApps) {
                this.RemoveAppItemByCloudPkgId(lv, appItem);
            }
            
            foreach (AppsView.EvtelioOnlineSvc.App updatedApp in updatedOnlineApps) {
                for (int i = lv.DataList.Count - 1; i >= 0; i--) {
                    if (lv.DataList[i].CloudPkgId == updatedApp.PkgId) {
                        // Every matching entry gets a fresh object. The list and the mirror
                        // receive separate new instances, not a shared one.
                        lv.DataList[i] = LibraryAppItem.FromLibApp(updatedApp, updatedApp.Category);
                    }
                }
                if (lv == this.libraryAppsLV) {
                    lock (this.libraryApps) {
                        for (int i = this.libraryApps.Count - 1; i >= 0; i--) {
                            if (this.libraryApps[i].CloudPkgId == updatedApp.PkgId) {
                                this.libraryApps[i] = LibraryAppItem.FromLibApp(updatedApp, updatedApp.Category);
                            }
                        }
                    }
                }
            }
        }

        private delegate void DelegateDisplayLibraryApps(AppsList appsList, LibraryAppItem[] appItems);
        /// <summary>
        /// Replaces the list's contents with the given items on the UI thread, appends them to the
        /// mirror for the library list, and for favorites checks whether auto-download should
        /// start.
        /// </summary>
        private void DisplayLibraryApps(AppsList appsList, LibraryAppItem[] appItems, string libraryName)
        {
            // Page -1 is set while the items change and page 0 afterward, so the list starts from
            // its first page.
            appsList.CurPage = -1;
            appsList.DataList.Clear();
            foreach (LibraryAppItem appItem in appItems)
            {
                appsList.DataList.Add(appItem);
            }
            if (appsList == this.libraryAppsLV) {
                lock (this.libraryApps) {
                    foreach (LibraryAppItem appItem in appItems) {
                        this.libraryApps.Add(appItem);
                    }
                }
            }
            else {
                // Favorites have just loaded, so new or outdated favorites can now be downloaded
                // when the account enables it.
                this.FavoritesDownloadNewAndUpdated();
            }
            appsList.EmptyLbl.Text = (appItems.Count() == 0) ? Evtelio.Client.Lang.ZalveFen.noApps : "";
            appsList.CurPage = 0;
        }

        private delegate void DelegateDisplayUpdateApps(UpdateAppItem[] appItems);
        /// <summary>
        /// Replaces the updates list, sets the updates button counter to the item count, and shows
        /// the up-to-date text when the list is empty.
        /// </summary>
        private void DisplayUpdateApps(UpdateAppItem[] appItems)
        {
            updateAppsLV.CurPage = -1;
            updateAppsLV.DataList.Clear();
            btnUpdates.Counter = appItems.Count();
            foreach (UpdateAppItem ai in appItems) {
                updateAppsLV.DataList.Add(ai);
            }
            updateAppsLV.EmptyLbl.Text = (appItems.Count() == 0) ? Evtelio.Client.Lang.ZalveFen.appsUpToDate : "";
            updateAppsLV.CurPage = 0;
        }

        /// <summary>
        /// Reacts to a login change: it cancels every download, asks for the download folder check
        /// again, and on the UI thread resets the deployed count, redraws the login area and
        /// refreshes favorites and updates.
        /// </summary>
        private void LoginStatusChanged(object sender, EventArgs e)
        {
            CancelAllDownloads();
            this.registerDownloadDirIfNeeded = true;
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The reset takes effect at the next deployed refresh, because the call below does
                // not request one.
                deployedAppsLastHash = 0;
                RefreshLoginDisplay();
                AsyncRefreshers(false, true, true, false);
            }));
        }

        /// <summary>
        /// Runs on its own thread: it marks the login as in progress, shows that state, then tries
        /// the saved credentials. This method does not clear the flag or redraw afterward.
        /// </summary>
        private void AsyncTryLogin()
        {
            Login login = LoginSingleton.Instance.login;
            lock (login.Lock) { login.isLoginInProgress = true; }
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { RefreshLoginDisplay(); }));
            login.TryLogin(LoginSingleton.UserName(), LoginSingleton.Password(), true, true);
        }

        private delegate void DelegateRefreshLoginDisplay();
        /// <summary>
        /// Shows one of three states, checked in order: login in progress, not logged in, or logged
        /// in. While a login is in progress the login button is hidden.
        /// </summary>
        private void RefreshLoginDisplay()
        {
            if (LoginSingleton.IsLoginInProgress())
            {
                loginStatusLbl.Content = Evtelio.Client.Lang.ZalveFen.loggingIn + " " + LoginSingleton.UserName() + "...";
                loginLogoutBtn.Visibility = System.Windows.Visibility.Collapsed;
                loginStatusImg.Source = new BitmapImage(new Uri("/ZalveFen;component/Images/loginStatusInProgress.png", System.UriKind.Relative));
            }
            else if (!LoginSingleton.IsLoggedIn())
            {
                loginStatusLbl.Content = Evtelio.Client.Lang.ZalveFen.notLoggedIn;
                loginLogoutTxt.Text = Evtelio.Client.Lang.ZalveFen.actionLogin;
                loginLogoutBtn.Visibility = System.Windows.Visibility.Visible;
                loginStatusImg.Source = new BitmapImage(new Uri("/ZalveFen;component/Images/loginStatusNot.png", System.UriKind.Relative));
            }
            else {
                loginStatusLbl.Content = LoginSingleton.UserName();
                loginLogoutTxt.Text = Evtelio.Client.Lang.ZalveFen.actionLogout;
                loginLogoutBtn.Visibility = System.Windows.Visibility.Visible;
                loginStatusImg.Source = null;
            }
        }

        // MyDownloader
        public void CancelDownload(object data)
        {
            AppItem appItem = (AppItem)data;
            string appID = appItem.AppID;
            string cloudPkgId = appItem.CloudPkgId;

            // Cancel a download if any
            List<MyDownloader.Core.Downloader> tmp;
            // The download list is copied under its lock and the copy is walked, so RemoveDownload
            // can change the real list during the loop.
            using (MyDownloader.Core.DownloadManager.Instance.LockDownloadList(false))
            {
                tmp = MyDownloader.Core.DownloadManager.Instance.Downloads.ToList<MyDownloader.Core.Downloader>();
            }
            foreach (MyDownloader.Core.Downloader downloader in tmp)
            {
                // Each downloader's callerData must be a WpfDownloaderLibData, or this cast
                // throws.
                WpfDownloaderLibData downloaderLibData = (WpfDownloaderLibData)downloader.callerData;
                if (downloaderLibData.appItem.AppID == appID)
                {
                    if (String.IsNullOrEmpty(cloudPkgId) || downloaderLibData.appItem.CloudPkgId == cloudPkgId)
                    {
                        MyDownloader.Core.DownloadManager.Instance.RemoveDownload(downloader);
                        Utils.KillFile(downloader.LocalFile);
                        appItem.DownloadProgress = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Removes every download and deletes its local file, walking a copy taken under the list
        /// lock.
        /// </summary>
        public void CancelAllDownloads()
        {
            List<MyDownloader.Core.Downloader> tmp;
            using (MyDownloader.Core.DownloadManager.Instance.LockDownloadList(false))
            {
                tmp = MyDownloader.Core.DownloadManager.Instance.Downloads.ToList<MyDownloader.Core.Downloader>();
            }
            foreach (MyDownloader.Core.Downloader downloader in tmp)
            {
                MyDownloader.Core.DownloadManager.Instance.RemoveDownload(downloader);
                Utils.KillFile(downloader.LocalFile);
            }
        }

        /// <summary>
        /// Runs on a worker thread with [list, list item, items]. For each deployed or running item
        /// it fades the row out, runs the carrier with -quiet -remove, and checks the registry to
        /// confirm the removal. On failure it re-registers and retries once, and it deletes the
        /// carrier file when settings allow and the file lives directly in the download folder.
        /// </summary>
        private void RemovePkg(object data)
        {
            object[] param = (object[])data;
            AppsList appsList = (AppsList)param[0];
            AppsListItem appsListItem = (AppsListItem)param[1];
            AppItem[] appItems = (AppItem[])param[2];

            bool ok = false;
            foreach (AppItem appItem in appItems) {
                if (appItem is DeployedAppItem || appItem is RunningAppItem) {
                    // The row fades out before the removal runs, so the UI responds at once.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new AppsList.DelegateFadeOutRemove(appsList.FadeOutRemove), appsListItem);
                    DeployedAppItem dai = (DeployedAppItem)appItem;
                    bool first = false;
                    bool bRemoved = true;
                    while (true) {
                        int exitCode = 0;
                        bool execOk = Utils.ExecProg(dai.CarrierExeName, "-quiet -remove", ref exitCode, true);
                        if (!execOk || exitCode != 0) {
                            // When the carrier ran but returned a nonzero code, and its engine
                            // version is below 2.0.780, the app's registry tree is deleted
                            // directly.
                            if (execOk && exitCode != 0 && Utils.CompareVersions(dai.EngineVersion, "2.0.780") < 0) {
                                // Forcing removal as our carrier exe doesn't remove keys as requested
                                try {
                                    RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\VOS", true);
                                    if (key != null) {
                                        key.DeleteSubKeyTree(dai.AppID);
                                        key.Close();
                                    }
                                }
                                catch { }
                            }
                            else {
                                // The first other failure re-registers and retries. The second
                                // shows an error and sets ok, so the check below stops without a
                                // second message.
                                if (!first) {
                                    first = true;
                                    Utils.ExecProg(dai.CarrierExeName, "-quiet -register", ref exitCode, true);
                                    continue;
                                }
                                MessageBox.Show("Error removing '" + dai.AppID + "'");
                                ok = true;
                            }
                        }

                        // If removed OK - remove"temporary download" .exe file, but only if it's in the download-dir
                        bRemoved = true;
                        // The removal counts as done only when the app's registry key is gone.
                        try {
                            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\VOS\" + appItem.AppID, true);
                            if (key != null) { bRemoved = false; key.Close(); } }
                            catch { }
                        if (bRemoved) {
                            // When no one is logged in, the carrier file is always deleted.
                            // Otherwise the account setting decides.
                            bool autoDelete = LoginSingleton.IsLoggedIn() ? LoginSingleton.AccountInfo().ClientSettings.OnRemoveDeleteCarrierExe : true;
                            if (!autoDelete)
                                break;
                            string downloadDir = AppsList.GetDownloadDir();
                            // The carrier must sit directly in the download folder, compared
                            // ignoring case. Files elsewhere are kept.
                            if (!Path.GetDirectoryName(dai.CarrierExeName).Equals(downloadDir, StringComparison.InvariantCultureIgnoreCase))
                                break;
                            // Remove it
                            Utils.KillFile(dai.CarrierExeName);
                        }
                        else {
                            if (ok)
                                break;
                            // A key that survives a retry produces an error message. The first
                            // time, the carrier is re-registered and the loop retries.
                            if (first) {
                                MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorDeleting + " '" + appItem.AppID + "'");
                                break;
                            }
                            else {
                                first = true;
                                Utils.ExecProg(dai.CarrierExeName, "-quiet -register", ref exitCode, true);
                                continue;
                            }
                        }
                        break;
                    }

                    if (bRemoved) {
                        // Both hashes are set to the current state, so the next periodic refresh
                        // does not reload the list the row just faded out of.
                        deployedAppsLastHash = UiRefreshHash.HashDeployedApps();
                        List<VirtPackage.RunningApp> runningApps = rae.GetRunningApps();
                        runningAppsLastHash = UiRefreshHash.HashRunningApps(runningApps);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread with [list, list item, items]. For each deployed or running item
        /// it runs the carrier with -Remove and then always re-registers it. On the UI thread it
        /// ends the progress bar, reports failures and refreshes running state.
        /// </summary>
        private void ClearData(object data)
        {
            object[] param = (object[])data;
            AppsList appsList = (AppsList)param[0];
            AppsListItem appsListItem = (AppsListItem)param[1];
            AppItem[] appItems = (AppItem[])param[2];
            bool ok = true;

            foreach (AppItem appItem in appItems)
            {
                if (appItem is DeployedAppItem || appItem is RunningAppItem)
                {
                    DeployedAppItem dai = (DeployedAppItem)appItem;
                    int exitCode = 0;
                    if (!Utils.ExecProg(dai.CarrierExeName, "-Remove", ref exitCode, true) || exitCode != 0)
                        ok = false;
                    // Re-register
                    Utils.ExecProg(dai.CarrierExeName, "-quiet -register", ref exitCode, true);
                }
            }
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                appsListItem.EndProgressBar();
                if (!ok)
                    MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorStopping);
                ShowRunningApps(false);
            }));
        }

        /// <summary>
        /// Runs on a worker thread with [list, list item, items]. It stops each deployed or running
        /// item with -Stop, then ends the progress bar, reports any failure and refreshes running
        /// state on the UI thread.
        /// </summary>
        private void StopApp(object data)
        {
            object[] param = (object[])data;
            AppsList appsList = (AppsList)param[0];
            AppsListItem appsListItem = (AppsListItem)param[1];
            AppItem[] appItems = (AppItem[])param[2];
            bool ok = true;
        
            foreach (AppItem appItem in appItems)
            {
                if (appItem is DeployedAppItem || appItem is RunningAppItem)
                {
                    DeployedAppItem dai = (DeployedAppItem)appItem;
                    int exitCode = 0;
                    if (!Utils.ExecProg(dai.CarrierExeName, "-Stop", ref exitCode, true) || exitCode != 0)
                        ok = false;
                }
            }
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                appsListItem.EndProgressBar();
                if (!ok)
                    MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorStopping);
                ShowRunningApps(false);
            }));
        }

        /// <summary>
        /// Runs on a pool thread every uiTimerPeriod ms. It updates the MyBox sync state and
        /// tooltip and the tray animation, then runs periodic refreshes keyed to elapsed seconds.
        /// </summary>
        public void UiProgressTimer_Tick(object state)
        {
            // The Invoke calls below block this thread until the UI finishes, so a tick that takes
            // longer than the period makes the next ones return here.
            if (inUiProgressTimer)
                return;
            inUiProgressTimer = true;
            try {
                uiTimerTicks++;
                // With 500 ms, seconds = ticks / 2. Ticks 2 and 3 both give second 1, so each
                // periodic action below fires on two consecutive ticks.
                int uiTimerSeconds = uiTimerTicks / (1000 / uiTimerPeriod);

                // Async MyBox animation update
                AppItem[] dataList = null;
                // The favorites list belongs to the UI, so it is copied there and the copy is
                // searched here.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { dataList = favoritesAppsLV.DataList.ToArray(); }));
                IEnumerable<AppItem> query = dataList.Where(n => n.DownloadProgress > 0);
                bool syncing = (query.Count() == 0) ? false : true;
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    myBox.Syncing = syncing;
                    if (syncing) {
                        // The tray animation starts only while the icon is in the tray and the
                        // animation is not already running.
                        if (this.notifyIcon != null && this.notifyIcon.Visible && !TrayIconAnimTimer.IsEnabled) {
                            TrayIconAnimTimer.Start();
                        }
                        myBox.ToolTip = Evtelio.Client.Lang.ZalveFen.downloading + ":";
                        foreach (AppItem ai in query) {
                            // Builds one tooltip line per downloading favorite, with the progress
                            // truncated to a whole percentage.
                            myBox.ToolTip += "\n   " + ai.AppID + " (" + Math.Truncate(ai.DownloadProgress) + "%)";
                        }
                    }
                    else {
                        myBox.ToolTip = Evtelio.Client.Lang.ZalveFen.myCloudApps;
                        // When the animation stops, the normal icon is restored, so it never stays
                        // on the inverted frame.
                        if (TrayIconAnimTimer.IsEnabled) {
                            TrayIconAnimTimer.Stop();
                            if (this.notifyIcon != null) {
                                notifyIcon.Icon = normalTrayIcon;
                            }
                        }
                    }
                }));

                // Refresh running apps periodically
                int refreshEverySeconds = 2;
                // Running state is refreshed when seconds % 2 == 1, that is at seconds 1, 3, 5 and
                // so on.
                if ((uiTimerSeconds % refreshEverySeconds) == (refreshEverySeconds - 1))
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { ShowRunningApps(false); }));

                // Async refresh deployed
                int refreshdeployedEverySeconds = 5;
                // The deployed refresh runs at seconds 4, 9, 14 and so on, which is ticks 8 and 9,
                // 18 and 19 at 500 ms.
                if ((uiTimerSeconds % refreshdeployedEverySeconds) == (refreshdeployedEverySeconds - 1))
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { AsyncRefreshers(true, false, false, false); }));

                // Async refresh favorites & update
                int asyncUpdateEverySeconds = 300;
                // Favorites and updates refresh at seconds 299, 599 and so on.
                if ((uiTimerSeconds % asyncUpdateEverySeconds) == (asyncUpdateEverySeconds - 1))
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { AsyncRefreshers(false, true, true, false); }));
            } finally { this.inUiProgressTimer = false; }
        }

        /// <summary>
        /// Logs out when logged in, or otherwise opens the login dialog. When that dialog does not
        /// complete the login, the display is left as it is.
        /// </summary>
        private void loginLogoutBtn_Click(object sender, EventArgs e)
        {
            // Logout or Login
            if (LoginSingleton.IsLoggedIn()) {
                LoginSingleton.Instance.login.Logout();
            }
            else
            {
                PrettyLogin pl = new PrettyLogin();
                pl.Owner = this;
                if (!pl.Login())
                    return;
            }
            RefreshLoginDisplay(); 
        }

        /// <summary>
        /// Returns true at once when logged in. Otherwise it explains that a login is needed, opens
        /// the login dialog and returns the resulting state.
        /// </summary>
        private bool RequireLogin()
        {
            if (LoginSingleton.IsLoggedIn())
                return true;
            System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.loginRequired);
            loginLogoutBtn_Click(this, new RoutedEventArgs());
            return LoginSingleton.IsLoggedIn();
        }

        /// <summary>
        /// After a download finishes, looks up the app the download registered and adds it to the
        /// deployed list, with a broadcast. A download started from the updates list also re-runs
        /// the update check, so the updated entry drops out.
        /// </summary>
        private void libraryAppsLV_DownloadEnded(object sender, EventArgs _e)
        {
            DownloadEndedEventArgs e = (DownloadEndedEventArgs)_e;
            WpfDownloaderLibData downloaderLibData = e.downloaderLibData;
            // When no deployed app exists for this AppID, nothing changes.
            DeployedApp dApp = DeployedApp.FromAppID(downloaderLibData.appItem.AppID);
            if (dApp == null)
                return;
            DeployedAppItem dai = DeployedAppItem.FromDeployedApp(dApp);
            if (dai == null)
                return;
            AddDeployedAppItem(deployedAppsLV, dai, false);
            if (e.downloaderLibData.lv == updateAppsLV)
                AsyncRefreshers(false, false, true, false);
        }

        /// <summary>
        /// Handles actions from the library, favorites and updates lists. It reacts only to
        /// LibraryAppItem or UpdateAppItem items and checks each action with its own if.
        /// </summary>
        private void libraryAppsLV_AppAction(object sender, EventArgs _e)
        {
            AppActionEventArgs e = (AppActionEventArgs)_e;
            AppsListItem item = (AppsListItem)sender;
            AppItem appItem = item.AppItem;
            AppsList appsList = e.lv;
            if (appItem is LibraryAppItem || appItem is UpdateAppItem)
            {
                if (e.Action == AppActionType.AddAndLaunch || e.Action == AppActionType.AddAndIntegrate)
                {
                    item.BeginProgressBar(false, true);
                    // The third argument is true only for AddAndIntegrate.
                    appsList.DownloadApp((LibraryAppItem)appItem, 0, e.Action == AppActionType.AddAndIntegrate ? true : false);
                }
                if (e.Action == AppActionType.Run)
                {
                    // Run works only when the package is already deployed. Otherwise the action is
                    // ignored.
                    DeployedApp dApp = DeployedApp.FromAppID(appItem.AppID);
                    if (dApp == null)
                        return;
                    DeployedAppItem dai = DeployedAppItem.FromDeployedApp(dApp);
                    if (dai == null)
                        return;
                    item.BeginProgressBar(true, false);
                    object[] data1 = new object[] { item, dai };
                    Thread t = new Thread(new ParameterizedThreadStart(this.RunApp));
                    t.Start(data1);
                }
                // Download acts as cancel only while the progress bar is visible, meaning a
                // download is under way.
                if (e.Action == AppActionType.Download && item.ProgressBar.Visibility == System.Windows.Visibility.Visible)
                {
                    // Cancel download
                    Thread t = new Thread(new ParameterizedThreadStart(CancelDownload));
                    t.Start(appItem);
                }
                if (e.Action == AppActionType.MyBoxAdd || e.Action == AppActionType.MyBoxRemove)
                {
                    // Changing favorites needs an account. If the login does not complete, nothing
                    // happens.
                    if (!RequireLogin())
                        return;
                    bool add = e.Action == AppActionType.MyBoxAdd;
                    MyBoxAnimateFile(add, appsList, item, item.Image.Source);
                    item.BeginProgressBar(true, false);
                    object[] data1 = new object[] { item, appItem, add };
                    Thread t = new Thread(new ParameterizedThreadStart(FavoriteApp));
                    t.Start(data1);
                }
                if (e.Action == AppActionType.Properties)
                {
                    AppPropertiesForm form = new AppPropertiesForm(appItem);
                    form.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Handles actions from the deployed list. Run, Remove, CleanData and Stop are independent
        /// ifs, and the remaining actions form one else-if chain.
        /// </summary>
        private void deployedAppsLV_AppAction(object sender, EventArgs _e)
        {
            AppActionEventArgs e = (AppActionEventArgs)_e;
            AppsListItem item = (AppsListItem)sender;
            AppItem appItem = item.AppItem;
            AppsList appsList = e.lv;
            int exitCode = 0;
            if (appItem is DeployedAppItem)
            {
                DeployedAppItem dai = (DeployedAppItem)appItem;
                if (e.Action == AppActionType.Run)
                {
                    item.BeginProgressBar(true, false);
                    object[] data1 = new object[] { item, dai };
                    Thread t = new Thread(new ParameterizedThreadStart(this.RunApp));
                    t.Start(data1);
                }
                if (e.Action == AppActionType.Remove)
                {
                    AppItem[] appItems = new AppItem[] { appItem };
                    // The progress bar shows while the confirmation is open and is ended on
                    // cancel.
                    item.BeginProgressBar(true, false);
                    bool confirm = true;
                    // When logged out, removal is always confirmed. When logged in, the account
                    // setting decides.
                    if (LoginSingleton.IsLoggedIn()) {
                        confirm = LoginSingleton.AccountInfo().ClientSettings.ConfirmRemove;
                    }
                    if (confirm && MessageBox.Show(Evtelio.Messages.ConfirmRemovePkg, Evtelio.Messages.Confirmation, MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
                        item.EndProgressBar();
                        return;
                    }
                    // For a favorite: Yes also removes it from favorites on its own thread, No
                    // removes only the local package, and Cancel stops the action.
                    if (AppStateSingleton.Instance.appState.IsFavorite(appItem)) {
                        MessageBoxResult res = MessageBox.Show(Evtelio.Messages.RemovePkgFavoriteTooPkg, Evtelio.Messages.Confirmation, MessageBoxButton.YesNoCancel);
                        switch (res) {
                            case MessageBoxResult.No:
                                break;
                            case MessageBoxResult.Yes:
                                MyBoxAnimateFile(false, appsList, item, item.Image.Source);
                                object[] data = new object[] { item, appItem, false };
                                Thread t = new Thread(new ParameterizedThreadStart(FavoriteApp));
                                t.Start(data);
                                break;
                            case MessageBoxResult.Cancel:
                                item.EndProgressBar();
                                return;
                            default:
                                break;
                        }
                    }
                    object[] data1 = new object[] { e.lv, item, appItems };
                    Thread t1 = new Thread(new ParameterizedThreadStart(this.RemovePkg));
                    t1.Start(data1);
                }
                if (e.Action == AppActionType.CleanData)
                {
                    AppItem[] appItems = new AppItem[] { appItem };
                    item.BeginProgressBar(true, false);
                    if (MessageBox.Show(Evtelio.Messages.ConfirmClearData, Evtelio.Messages.Confirmation, MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
                        item.EndProgressBar();
                        return;
                    }
                    object[] data1 = new object[] { e.lv, item, appItems };
                    Thread t1 = new Thread(new ParameterizedThreadStart(this.ClearData));
                    t1.Start(data1);
                }
                if (e.Action == AppActionType.Stop)
                {
                    AppItem[] appItems = new AppItem[] { appItem };
                    item.BeginProgressBar(true, false);
                    if (MessageBox.Show(Evtelio.Messages.ConfirmStopApp, Evtelio.Messages.Confirmation, MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
                        item.EndProgressBar();
                        return;
                    }
                    object[] data1 = new object[] { e.lv, item, appItems };
                    Thread t1 = new Thread(new ParameterizedThreadStart(this.StopApp));
                    t1.Start(data1);
                }
                if (e.Action == AppActionType.EditInPackageEditor)
                {
                    string packageEditor = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                    packageEditor = Path.Combine(packageEditor, "PackageEditor.exe");
                    // The package editor gets the quoted carrier path. Only a launch failure is
                    // reported.
                    if (!Utils.ExecProg(packageEditor, "\"" + dai.CarrierExeName + "\"", ref exitCode, false)) {
                        System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorEditing + " '" + dai.AppID + "'");
                        return;
                    }
                }
                else if (e.Action == AppActionType.IntegrateTemporarily) {
                    // Exit code 0 is required for success here and for the next two actions.
                    if (!Utils.ExecProg(dai.CarrierExeName, "-Vintegrate", ref exitCode, false) || exitCode != 0) {
                        System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorIntegrating + " '" + dai.AppID + "'");
                        return;
                    }
                }
                else if (e.Action == AppActionType.Integrate) {
                    if (!Utils.ExecProg(dai.CarrierExeName, "-Integrate", ref exitCode, false) || exitCode != 0) {
                        System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorIntegrating + " '" + dai.AppID + "'");
                        return;
                    }
                }
                else if (e.Action == AppActionType.CreateShortcuts) {
                    System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
                    fbd.Description = "Create shortcuts in:";
                    fbd.ShowNewFolderButton = true;
                    fbd.RootFolder = Environment.SpecialFolder.Desktop;
                    if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;
                    // The whole switch is quoted, so a folder such as C:\My Links reaches the
                    // carrier as one argument: "-CreateShortcuts:C:\My Links".
                    if (!Utils.ExecProg(dai.CarrierExeName, "\"-CreateShortcuts:" + fbd.SelectedPath + "\"", ref exitCode, false) || exitCode != 0) {
                        System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorIntegrating + " '" + dai.AppID + "'");
                        return;
                    }
                }
                else if (e.Action == AppActionType.OpenExeLocalDir) {
                    // Opens Explorer with the carrier file selected.
                    Utils.ExecProg("explorer.exe", "/select,\"" + dai.CarrierExeName + "\"");
                }
                else if (e.Action == AppActionType.SetThumbnail || e.Action == AppActionType.ResetThumbnail) {
                    bool set = (e.Action == AppActionType.SetThumbnail ? true : false);
                    // AppItem.ThumbApp gets [item, set or reset, true] on its own thread.
                    object[] data1 = new object[] { appItem, set, true };
                    Thread t = new Thread(new ParameterizedThreadStart(AppItem.ThumbApp));
                    t.Start(data1);
                }
                else if (e.Action == AppActionType.MyBoxAdd || e.Action == AppActionType.MyBoxRemove) {
                    if (!RequireLogin())
                        return;
                    bool add = e.Action == AppActionType.MyBoxAdd;
                    MyBoxAnimateFile(add, appsList, item, item.Image.Source);
                    item.BeginProgressBar(true, false);
                    object[] data1 = new object[] { item, appItem, add };
                    Thread t = new Thread(new ParameterizedThreadStart(FavoriteApp));
                    t.Start(data1);
                }
                else if (e.Action == AppActionType.Properties) {
                    AppPropertiesForm form = new AppPropertiesForm(appItem);
                    form.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread with [list item, item, add]. It updates the local favorites list
        /// first, then saves the change on the server. It shows a message on failure, and in every
        /// case ends the progress bar and broadcasts the change.
        /// </summary>
        private void FavoriteApp(object data)
        {
            object[] param = (object[])data;
            AppsListItem item = (AppsListItem)param[0];
            AppItem appItem = (AppItem)param[1];
            bool add = (bool)param[2];
            string cloudPkgId = appItem.CloudPkgId;
            try {
                // Update my list first
                if (add) {
                    this.favoritesAppsLV.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                        // An item is added only when it is not already a favorite. The library
                        // list's object is reused, so a package missing from the library adds
                        // nothing, though the auto-download check still runs.
                        var query = this.favoritesAppsLV.DataList.Where(n => n.CloudPkgId == appItem.CloudPkgId);
                        if (query.Count() == 0) {
                            var query2 = this.libraryAppsLV.DataList.Where(n => n.CloudPkgId == appItem.CloudPkgId);
                            if (query2.Count() != 0)
                                favoritesAppsLV.DataList.Add(query2.First());
                            FavoritesDownloadNewAndUpdated();
                        }
                    }));
                }
                else {
                    this.favoritesAppsLV.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                        // Removes the first match only. The break is needed because the list
                        // changes inside the foreach.
                        foreach (AppItem ai in this.favoritesAppsLV.DataList) {
                            if (ai.CloudPkgId == appItem.CloudPkgId) {
                                this.favoritesAppsLV.DataList.Remove(ai);
                                break;
                            }
                        }
                    }));
                }

                string userName;
                string password;
                LoginSingleton.GetUserNamePassword(out userName, out password);
                using (AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient client = new AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient()) {
                    client.LibraryFavorite(userName, password, add, new string[] { cloudPkgId });
                }
            }
            catch {
                // A failure is reported, but the local change made above is kept.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    { MessageBox.Show(Evtelio.Messages.FailedFavorite); }));
            }

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                item.EndProgressBar();
                AppStateSingleton.RefreshBroadcastByCloudPkgId(appItem.CloudPkgId);
            }));
        }

        /// <summary>
        /// Runs on a worker thread: it starts the carrier with no arguments, then on the UI thread
        /// pauses 500 ms, ends the progress bar, refreshes running state and lets the list ask for
        /// a vote when needed.
        /// </summary>
        private void RunApp(object data)
        {
            object[] param = (object[])data;
            AppsListItem item = (AppsListItem)param[0];
            DeployedAppItem appItem = (DeployedAppItem)param[1];
            int exitCode = 0;
            Utils.ExecProg(appItem.CarrierExeName, "", ref exitCode, false);
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                // The sleep happens inside Invoke, so the UI thread stays blocked for 500 ms
                // before ShowRunningApps polls.
                System.Threading.Thread.Sleep(500);
                item.EndProgressBar();
                ShowRunningApps(false);
                AppsList.VoteRequestIfNeeded(appItem);
            }));
        }

		/// <summary>
		/// Opens the MyBox dialog modally after a login check, with the main window blurred and
		/// disabled until it closes.
		/// </summary>
		private void myBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
            if (!RequireLogin())
                return;

            try { BlurMe(); } catch { }
            try {

                favoritesWin = new MyBoxWin();
                favoritesWin.Owner = this;
                favoritesWin.OnLoadedStoryboard = "OnLoadedBriefcase";
                favoritesWin.OnUnloadedStoryboard = "OnUnloadedBriefcase";
                Point myBoxPos = myBox.TranslatePoint(new Point(0, 0), this);
                // Puts the dialog's bottom-right corner at the MyBox centre. For example, a window
                // at Left 100 with MyBox at X 600 and width 80, and a dialog 400 wide, gives Left
                // 340.
                favoritesWin.Left = this.Left + myBoxPos.X + myBox.RenderSize.Width / 2 - favoritesWin.Width;
                favoritesWin.Top = this.Top + myBoxPos.Y + myBox.RenderSize.Height / 2 - favoritesWin.Height;
                favoritesWin.appsList.AppAction += new EventHandler(libraryAppsLV_AppAction);
                favoritesWin.appsList.DownloadEnded += new EventHandler(libraryAppsLV_DownloadEnded);
                // The dialog shares the favorites DataList object, so changes made in either view
                // show in both.
                favoritesWin.appsList.DataList = favoritesAppsLV.DataList;
                favoritesWin.appsList.EmptyLbl.Text = (favoritesAppsLV.DataList.Count == 0) ? Evtelio.Client.Lang.ZalveFen.noEvtelioBoxApps : "";
                favoritesWin.appsList.Visibility = System.Windows.Visibility.Hidden;
                this.IsEnabled = false;
                favoritesWin.ShowDialog();
                this.IsEnabled = true;
                // Cleared after close, so broadcasts stop including the dialog's list.
                favoritesWin = null;
            }
            finally {
                try { UnblurMe(); } catch { }
            }
		}

        private void currentlyRunningLnk_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnDeployed_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GayaTabSelect(this.deployedTab, this.btnDeployed);
        }

        private void btnLibrary_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GayaTabSelect(this.libraryTab, this.btnLibrary);
        }

        private void btnUpdates_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GayaTabSelect(this.updatesTab, this.btnUpdates);
        }

        private void studioBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GayaTabSelect(this.studioTab, studioBtn);
        }

        /// <summary>
        /// Asks for confirmation only when some download is in the Working state. No cancels the
        /// close. The window bounds are saved either way.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel if there is any download in progress
            List<MyDownloader.Core.Downloader> tmp;
            using (MyDownloader.Core.DownloadManager.Instance.LockDownloadList(false))
            {
                tmp = MyDownloader.Core.DownloadManager.Instance.Downloads.ToList<MyDownloader.Core.Downloader>();
            }
            var query = tmp.Where(n => n.State == MyDownloader.Core.DownloaderState.Working);
            if (query.Count() > 0)
            {
                if (MessageBox.Show(Evtelio.Client.Lang.ZalveFen.confirmQuitDownloadsInProgress, Evtelio.Messages.Confirmation, MessageBoxButton.YesNo)
                    == MessageBoxResult.No)
                e.Cancel = true;
            }

            // Save window size
            try { SaveWinSize(); }
            catch { }
		}

		/// <summary>
		/// Cancels downloads, then ends the process. Threads created with new Thread are foreground
		/// threads, so a running worker could otherwise keep the process alive.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e)
		{
            // Cancel if there is any download in progress
            CancelAllDownloads();
            Environment.Exit(0);
		}

        /// <summary>
        /// The studio tab has no list, so null is returned when it is the one showing.
        /// </summary>
        private AppsList AppsListFromCurrentTab()
        {
            if (deployedTab.Visibility == System.Windows.Visibility.Visible)
                return this.deployedAppsLV;
            if (libraryTab.Visibility == System.Windows.Visibility.Visible)
                return this.libraryAppsLV;
            if (updatesTab.Visibility == System.Windows.Visibility.Visible)
                return this.updateAppsLV;
            return null;
        }

		/// <summary>
		/// F5 resets the deployed count for every tab, then refreshes only the list of the tab in
		/// view.
		/// </summary>
		private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F5)
            {
                this.deployedAppsLastHash = 0;
                AppsList lv = this.AppsListFromCurrentTab();
                if (lv == this.deployedAppsLV) {
                    AsyncRefreshers(true, false, false, false);
                }
                else if (lv == this.libraryAppsLV) {
                    AsyncRefreshers(false, false, false, true);
                }
                else if (lv == this.updateAppsLV) {
                    AsyncRefreshers(false, false, true, false);
                }
            }
		}

        /// <summary>
        /// Edits the account's client settings. After OK the settings are applied locally under the
        /// login lock and saved on the server. A save failure shows an error and reopens the
        /// dialog, and Cancel leaves the loop.
        /// </summary>
        private void settingsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLogin())
                return;

            ClientSettingsForm clientSettingsForm = new ClientSettingsForm();
            LoginAccount.EvtelioOnlineSvc.AccountInfo accountInfo = LoginSingleton.AccountInfo();
            clientSettingsForm.ClientSettings = accountInfo.ClientSettings;
            clientSettingsForm.lblVersion.Text = this.MyVersion;
            clientSettingsForm.SetUserName(LoginSingleton.UserName());

            while (true)
            {
                System.Windows.Forms.DialogResult dr = clientSettingsForm.ShowDialog();
                if (dr != System.Windows.Forms.DialogResult.OK)
                    break;
                Login login =  LoginSingleton.Instance.login;
                // Applied before saving, so the local settings change even if the server save
                // later fails and the dialog is then cancelled.
                lock (login.Lock) { login.accountInfo.ClientSettings = clientSettingsForm.ClientSettings; }
                // Save settings
                try {
                    using (LoginAccount.EvtelioOnlineSvc.EvtelioOnlineSvcClient client = new LoginAccount.EvtelioOnlineSvc.EvtelioOnlineSvcClient()) {
                        client.AccountSetClientSetings(LoginSingleton.UserName(), LoginSingleton.Password(), clientSettingsForm.ClientSettings);
                        client.Close();
                    }
                }
                catch {
                    System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorSavingProfile);
                    continue;
                }
                break;
            }
        }

        private void helpBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the online help page with the version appended. A null version adds nothing.
            Utils.ShellExec("http://www.vendor.example/help.aspx?ver=" + MyVersion);
        }

        private void DragAreaGrid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the left button starts a window drag.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                this.DragMove();
        }

        private void CloseBtn_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void MaxRestoreBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button text doubles as the state marker: "1" while normal and "2" while
            // maximized. LoadWinSize keeps it in step.
            if (this.MaxRestoreTxt.Text == "1") {
                this.WindowState = WindowState.Maximized;
                this.MaxRestoreTxt.Text = "2";
            } else {
                this.WindowState = WindowState.Normal;
                this.MaxRestoreTxt.Text = "1";
            }
        }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        
        private void ToTrayBtn_Click(object sender, RoutedEventArgs e)
        {
            TrayMinimizeBtn_Click(sender, e);
        }

        /// <summary>
        /// Saves the window state, hides the window and shows a tray icon. The icon is built once,
        /// with an Exit menu that closes the window and a click that restores it.
        /// </summary>
        private void TrayMinimizeBtn_Click(object sender, EventArgs e)
        {
            storedWindowState = this.WindowState;
            this.Hide();
            if (notifyIcon == null) {
                notifyIcon = new System.Windows.Forms.NotifyIcon();
                notifyIcon.Text = "Evtelio";
                notifyIcon.Icon = normalTrayIcon;
                notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu();
                System.Windows.Forms.MenuItem menu_Exit = notifyIcon.ContextMenu.MenuItems.Add("Exit");
                menu_Exit.Click += new System.EventHandler(this.CloseBtn_Click);
                notifyIcon.Click += new System.EventHandler(NotifyIcon_Click);
            }
            notifyIcon.Visible = true;
        }

        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            // Restores the window and the state saved before hiding, then removes the icon from
            // the tray.
            this.Show();
            this.WindowState = storedWindowState;
            notifyIcon.Visible = false;
        }

        public void TrayIconAnimTimer_Tick(object sender, EventArgs e)
        {
            if (notifyIcon != null && notifyIcon.Visible) {
                // Switches icons once per timer tick and only while the icon is in the tray.
                notifyIcon.Icon = (TrayIconAnimIndex == 0) ? normalTrayIcon : negativeTrayIcon;
                TrayIconAnimIndex = TrayIconAnimIndex ^ 1;
            }
        }

        /// <summary>
        /// Launches Packager.exe from the executable's folder, then closes the main window, and
        /// through Window_Closed the process, even when the launch failed.
        /// </summary>
        private void StudioCaptureAppBtn_Click(object sender, RoutedEventArgs e)
        {
            string packager = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            packager = System.IO.Path.Combine(packager, "Packager.exe");
            int exitCode = 0;
            if (!Utils.ExecProg(packager, "", ref exitCode, false)) {
                System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorExecuting + " '" + packager + "'");
            }
            CloseBtn_Click(sender, e);
        }

        private void StudioCaptureAppOnlineBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the online submission page in the shell.
            Utils.ShellExec("http://online.vendor.example/submit.aspx");
        }

        private void StudioPackageEditorBtn_Click(object sender, RoutedEventArgs e)
        {
            // Launches PackageEditor.exe from the executable's folder with no package, reporting
            // only a launch failure.
            string packageEditor = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            packageEditor = System.IO.Path.Combine(packageEditor, "PackageEditor.exe");
            int exitCode = 0;
            if (!Utils.ExecProg(packageEditor, "", ref exitCode, false)) {
                System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorExecuting + " '" + packageEditor + "'");
            }
        }

        /// <summary>
        /// Allows a Link drop only when every dropped path has no extension or a .exe extension.
        /// One other extension rejects the whole drop.
        /// </summary>
        private void deployedAppsLV_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                foreach (string filePath in files)
                {
                    string ext = Path.GetExtension(filePath);
                    if (!String.IsNullOrEmpty(ext)
                        && !ext.Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
                        return;
                }
                e.Effects = DragDropEffects.Link;
            }
        }

        /// <summary>
        /// Registers each dropped file that has no extension or a .exe extension, then asks for a
        /// deployed refresh. The list reloads only if the registry subkey count changed.
        /// </summary>
        private void deployedAppsLV_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                return;
            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            foreach (string filePath in files) {
                string ext = Path.GetExtension(filePath);
                if (String.IsNullOrEmpty(ext) || ext.Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
                    AppsList.RegisterLocalApp(filePath);
            }
            AsyncRefreshers(true, false, false, false);
            e.Effects = DragDropEffects.Link;
        }

        /// <summary>
        /// Applies the mini or regular styling and caption buttons on each size change. Mode
        /// switches resize the window through LoadWinSize, so they pass through here, but a switch
        /// that keeps the same size would not.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (miniMode)
            {
                // The mini layout hides the maximize, minimize and close buttons and offers only
                // the tray button and the switch back to the regular layout.
                loginStatusLbl.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                loginLogoutBtn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Blue);
                this.polylineCaption.Opacity = this.polylineCaptionShadow.Opacity = 0.1;
                MaxRestoreBtn.Visibility = MinimizeBtn.Visibility = CloseBtn.Visibility =
                    System.Windows.Visibility.Collapsed;
                ToTrayBtn.Visibility = System.Windows.Visibility.Visible;
                miniModeBtn.Visibility = System.Windows.Visibility.Collapsed;
                normalModeBtn.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                loginStatusLbl.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                loginLogoutBtn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x00));
                this.polylineCaption.Opacity = this.polylineCaptionShadow.Opacity = 1;
                MaxRestoreBtn.Visibility = MinimizeBtn.Visibility = CloseBtn.Visibility =
                    System.Windows.Visibility.Visible;
                ToTrayBtn.Visibility = System.Windows.Visibility.Collapsed;
                miniModeBtn.Visibility = System.Windows.Visibility.Visible;
                normalModeBtn.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rebuilds the window's context menu from the supported languages on every click and opens
        /// it.
        /// </summary>
        private void langBtn_Click(object sender, RoutedEventArgs e)
        {
            this.ContextMenu = new ContextMenu();
            foreach (LangItem langItem in LangItem.SupportedLangs())
            {
                MenuItem menuItem = new MenuItem() { Header = langItem.DisplayName };
                menuItem.Click += new System.Windows.RoutedEventHandler(this.langMenu_Click);
                this.ContextMenu.Items.Add(menuItem);
            }
            this.ContextMenu.IsOpen = true;
        }

        private void langMenu_Click(object sender, EventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            // Matches the clicked header back to its language through its display name, saves and
            // reloads that culture, and updates the localization manager so open windows are
            // translated again.
            LangItem langItem = LangItem.FromDisplayName((string)menuItem.Header);
            LangUtils.SaveCulture(langItem.Culture);
            LangUtils.LoadCulture();
            Infralution.Localization.Wpf.CultureManager.UICulture = Thread.CurrentThread.CurrentUICulture;
            langBtn.Content = LangItem.FromCulture(Thread.CurrentThread.CurrentUICulture.Name).ShortDisplayName;
        }

        private void FaceBookBtn_Click(object sender, RoutedEventArgs e)
        {
            Utils.ShellExec("http://www.facebook.com/pages/vendor-official/000000000000000");
        }

        /// <summary>
        /// Hides all four tabs, shows the chosen one and pushes its button. The visible list then
        /// gets one resize tick, so it lays out for its new size.
        /// </summary>
        public void GayaTabSelect(System.Windows.Controls.DockPanel tab, GayaBtn btn)
        {
            deployedTab.Visibility = libraryTab.Visibility = updatesTab.Visibility = studioTab.Visibility = System.Windows.Visibility.Hidden;
            tab.Visibility = System.Windows.Visibility.Visible;
            btn.Pushed = true;
            AppsList lv = AppsListFromCurrentTab();
            if (lv != null)
                lv.ResizeTimer_Tick(null, null);
        }

        protected void StudioCaptureAdvancedBtnClick(object sender, EventArgs e)
        {
            // Builds a one-item context menu for ghost capture and opens it.
            this.ContextMenu = new ContextMenu();
            MenuItem subMenuItem1 = new MenuItem();
            subMenuItem1.Name = "ghostCaptureMenuItem";
            subMenuItem1.Header = "Ghost Capture: capture an installation in virtual mode";
            subMenuItem1.Click += new System.Windows.RoutedEventHandler(this.GhostCaptureMenuItem_Click);
            this.ContextMenu.Items.Add(subMenuItem1);
            this.ContextMenu.IsOpen = true;
        }

        protected void GhostCaptureMenuItem_Click(object sender, EventArgs e)
        {
            ExecForm form = new ExecForm();
            form.Title = "Specify a software installer to run in Ghost mode";
            System.Windows.Forms.DialogResult dr = form.ShowDialog();
            // Requires OK and a command that is not blank. The command is quoted, and the
            // parameters are appended as typed after -ghostcapture.
            if (dr == System.Windows.Forms.DialogResult.OK && !String.IsNullOrEmpty(form.tbCommand.Text.Trim()))
            {
                string prog = "\"" + form.tbCommand.Text.Trim() + "\"";
                if (!String.IsNullOrEmpty(form.tbParams.Text.Trim()))
                    prog += " " + form.tbParams.Text.Trim();
                string packager = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                packager = Path.Combine(packager, "Packager.exe");
                int exitCode = 0;
                if (!Utils.ExecProg(packager, "-ghostcapture " + prog, ref exitCode, false)) {
                    System.Windows.MessageBox.Show(Evtelio.Client.Lang.ZalveFen.errorExecuting + " '" + packager + "'");
                }
            }
        }

        private void imgLogo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The version label stays hidden until the logo is clicked.
            this.lblVersion.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Sets the size and position for the current mode. Mini defaults to 306x460 at the
        /// bottom-right of the working area, and regular to 800x600 centred. Saved bounds replace
        /// the defaults only when all four values are nonzero, so a window saved at Top 0 falls
        /// back to the defaults.
        /// </summary>
        private void LoadWinSize()
        {
            System.Drawing.Rectangle r;
            if (miniMode) {
                Height = 460;
                Width = 306;
                r = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                // For example, a 1920x1040 working area puts the mini window at Left 1614, Top
                // 580.
                Left = r.Width - Width;
                Top = r.Height - Height;
                try {
                    if (Evtelio.Client.Properties.Settings.Default.MiniTop != 0
                        && Evtelio.Client.Properties.Settings.Default.MiniLeft != 0
                        && Evtelio.Client.Properties.Settings.Default.MiniWidth != 0
                        && Evtelio.Client.Properties.Settings.Default.MiniHeight != 0) {
                            Top = Evtelio.Client.Properties.Settings.Default.MiniTop;
                            Left = Evtelio.Client.Properties.Settings.Default.MiniLeft;
                            Width = Evtelio.Client.Properties.Settings.Default.MiniWidth;
                            Height = Evtelio.Client.Properties.Settings.Default.MiniHeight;
                            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                    }
                }
                catch { }
            }
            else {
                Height = 600;
                Width = 800;
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                try {
                    if (Evtelio.Client.Properties.Settings.Default.RegularTop != 0
                        && Evtelio.Client.Properties.Settings.Default.RegularLeft != 0
                        && Evtelio.Client.Properties.Settings.Default.RegularWidth != 0
                        && Evtelio.Client.Properties.Settings.Default.RegularHeight != 0) {
                            Top = Evtelio.Client.Properties.Settings.Default.RegularTop;
                            Left = Evtelio.Client.Properties.Settings.Default.RegularLeft;
                            Width = Evtelio.Client.Properties.Settings.Default.RegularWidth;
                            Height = Evtelio.Client.Properties.Settings.Default.RegularHeight;
                            // The maximized state is restored only in the regular layout.
                            if (Evtelio.Client.Properties.Settings.Default.RegularMaximized)
                                WindowState = System.Windows.WindowState.Maximized;
                            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                    }
                }
                catch { }
            }

            // Keeps the maximize button marker in step with the state just applied.
            if (this.WindowState == System.Windows.WindowState.Maximized) {
                this.MaxRestoreTxt.Text = "2";
            } else {
                this.MaxRestoreTxt.Text = "1";
            }
        }

        /// <summary>
        /// Stores the current mode's bounds, and for the regular layout whether it was maximized,
        /// then forces the normal state, records the mode and saves the settings. Errors are
        /// ignored.
        /// </summary>
        private void SaveWinSize()
        {
            try {
                if (miniMode) {
                    Evtelio.Client.Properties.Settings.Default.MiniTop = this.Top;
                    Evtelio.Client.Properties.Settings.Default.MiniLeft = this.Left;
                    Evtelio.Client.Properties.Settings.Default.MiniWidth = this.Width;
                    Evtelio.Client.Properties.Settings.Default.MiniHeight = this.Height;
                    WindowState = System.Windows.WindowState.Normal;
                } else {
                    Evtelio.Client.Properties.Settings.Default.RegularTop = this.Top;
                    Evtelio.Client.Properties.Settings.Default.RegularLeft = this.Left;
                    Evtelio.Client.Properties.Settings.Default.RegularWidth = this.Width;
                    Evtelio.Client.Properties.Settings.Default.RegularHeight = this.Height;
                    Evtelio.Client.Properties.Settings.Default.RegularMaximized =
                        WindowState == System.Windows.WindowState.Maximized;
                    WindowState = System.Windows.WindowState.Normal;
                }
                Evtelio.Client.Properties.Settings.Default.MiniMode = miniMode;
                Evtelio.Client.Properties.Settings.Default.Save();
            }
            catch { }
        }

        /// <summary>
        /// Saves the regular bounds before switching, so that each layout keeps its own saved
        /// position.
        /// </summary>
        private void miniModeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!miniMode) {
                this.SaveWinSize();
                this.miniMode = true;
                this.LoadWinSize();
            }
        }

        /// <summary>
        /// Saves the mini bounds before switching back to the regular layout.
        /// </summary>
        private void normalModeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (miniMode) {
                this.SaveWinSize();
                this.miniMode = false;
                LoadWinSize();
            }
        }

        /// <summary>
        /// Blurs the whole window with radius 10 while a modal dialog is open. UnblurMe removes the
        /// blur.
        /// </summary>
        private void BlurMe() { 
            BlurEffect myBlur = new BlurEffect();
            myBlur.Radius = 10;
            this.Effect = myBlur;
        }

        private void UnblurMe() { 
            this.Effect = null;
        }
	}
}
