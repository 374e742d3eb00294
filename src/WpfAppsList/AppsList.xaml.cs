/*
 * A paged WPF view of app items. The shown page is rebuilt from DataList when the collection
 * changes, when the page changes, or when a debounced resize changes how many tiles fit. Each tile
 * is an AppsListItem that reports the chosen action through OnAppAction, which raises AppAction
 * for the host. DownloadApp hands a package to the download manager with a WpfDownloaderLibData as
 * caller data. Downloader_Ended registers the file and runs or integrates it, then on the UI
 * thread clears progress, raises DownloadEnded or shows the error, and broadcasts a refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Evtelio;
using Evtelio.Client;
using Evtelio.Client.AppsView;
using Microsoft.Win32;
using MyDownloader.Core;

namespace WpfAppsList
{
    /// <summary>
    /// Raised with the AppsListItem as sender; lv is the list it sits in.
    /// </summary>
    public class AppActionEventArgs : EventArgs
    {
        public AppActionType Action;
        public AppsList lv;
    }

    public class DownloadEndedEventArgs : EventArgs
    {
        /// <summary>
        /// The same object DownloadApp passed to the download manager as callerData.
        /// </summary>
        public WpfDownloaderLibData downloaderLibData;
    }

    /// <summary>
    /// The callerData of each download the lists start.
    /// </summary>
    public class WpfDownloaderLibData
    {
        public LibraryAppItem appItem;
        public AppsList lv;
        /// <summary>
        /// When set, the finished file is run with "-Integrate" and waited for; otherwise it is
        /// simply launched.
        /// </summary>
        public bool integrate;
    }

    /// <summary>
    /// Shows DataList one page at a time, as AppsListItems.
    /// </summary>
    public partial class AppsList : UserControl
    {
        /// <summary>
        /// The cell one tile takes, in pixels: AppsListItem's 106 by 116 plus its 2-pixel margin on
        /// each side.
        /// </summary>
        private const double ItemWidth = 110;
        private const double ItemHeight = 120;
        private ObservableCollection<AppItem> dataList;
        private int curPage = 0;
        /// <summary>
        /// Stays 1 until the first resize tick works out how many tiles fit.
        /// </summary>
        private int itemsPerPage = 1;
        /// <summary>
        /// Debounces size changes so a drag resize rebuilds the page once.
        /// </summary>
        private DispatcherTimer resizeTimer;

        public event EventHandler AppAction;
        public event EventHandler DownloadEnded;
        public event EventHandler FinishedCacheCorrection;

        public delegate void DelegateFadeOutRemove(AppsListItem item);

        public AppsList()
        {
            InitializeComponent();
            DataList = new ObservableCollection<AppItem>();
            // Fires 200 ms after the last size change.
            resizeTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(200) };
            resizeTimer.Tick += ResizeTimer_Tick;
        }

        /// <summary>
        /// The items shown. Lists may share one collection; the shown page follows its changes.
        /// </summary>
        public ObservableCollection<AppItem> DataList
        {
            get { return dataList; }
            set {
                // Detaches from the old collection so this list stops repainting from changes it
                // no longer shows.
                if (dataList != null)
                    dataList.CollectionChanged -= DataList_CollectionChanged;
                dataList = value;
                // value must not be null: it is subscribed to at once.
                dataList.CollectionChanged += DataList_CollectionChanged;
                ShowPage();
            }
        }

        /// <summary>
        /// The page shown; -1 shows nothing while the list is rebuilt.
        /// </summary>
        public int CurPage
        {
            get { return curPage; }
            // Every set re-renders. ShowPage caps the value at the last page, and -1 hides
            // everything.
            set { curPage = value; ShowPage(); }
        }

        private void DataList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Changes may come from worker threads, but ItemsControl can only be touched on its
            // dispatcher thread.
            if (Dispatcher.CheckAccess())
                ShowPage();
            else
                Dispatcher.BeginInvoke(new Action(ShowPage));
        }

        private void ShowPage()
        {
            // Clearing comes first, so the -1 case leaves the list empty.
            ItemsControl.Items.Clear();
            if (curPage < 0) {
                pagerPanel.Visibility = Visibility.Collapsed;
                return;
            }
            // Ceiling division with at least one page. For example, 25 items at 12 per page gives
            // (25+11)/12 = 3 pages, and 0 items still gives 1.
            int pages = Math.Max(1, (dataList.Count + itemsPerPage - 1) / itemsPerPage);
            // Pulls the page back when the list shrank. With page index 2 and only 13 items left
            // at 12 per page, the page becomes 1.
            curPage = Math.Min(curPage, pages - 1);
            // ToArray snapshots the page before the new tiles are built.
            foreach (AppItem appItem in dataList.Skip(curPage * itemsPerPage).Take(itemsPerPage).ToArray())
                ItemsControl.Items.Add(new AppsListItem(this, appItem));
            // The label counts pages from 1.
            pageLbl.Text = (curPage + 1) + " / " + pages;
            prevPageBtn.IsEnabled = curPage > 0;
            nextPageBtn.IsEnabled = curPage < pages - 1;
            // The pager shows only when there is more than one page.
            pagerPanel.Visibility = (pages > 1) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void prevPageBtn_Click(object sender, RoutedEventArgs e)
        {
            CurPage = curPage - 1;
        }

        private void nextPageBtn_Click(object sender, RoutedEventArgs e)
        {
            CurPage = curPage + 1;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Stopping and starting again pushes the tick 200 ms past each size change.
            resizeTimer.Stop();
            resizeTimer.Start();
        }

        /// <summary>
        /// Fits the page to the control's size.
        /// </summary>
        public void ResizeTimer_Tick(object sender, EventArgs e)
        {
            resizeTimer.Stop();
            // Allows 8 pixels of padding. A 450 by 260 area gives (442/110) = 4 columns and
            // (252/120) = 2 rows, so 8 items per page.
            int columns = Math.Max(1, (int)((ItemsControl.ActualWidth - 8) / ItemWidth));
            int rows = Math.Max(1, (int)((ItemsControl.ActualHeight - 8) / ItemHeight));
            // Rebuilds only when the page size really changed.
            if (columns * rows != itemsPerPage) {
                itemsPerPage = columns * rows;
                // Leaves a hidden list (-1) hidden.
                if (curPage >= 0)
                    ShowPage();
            }
        }

        internal void OnAppAction(AppsListItem item, AppActionType action)
        {
            // Reads the handler once so it cannot turn null between the check and the call.
            EventHandler handler = AppAction;
            if (handler != null)
                handler(item, new AppActionEventArgs() { Action = action, lv = this });
        }

        public void OnFinishedCacheCorrection(object sender, EventArgs e)
        {
            EventHandler handler = FinishedCacheCorrection;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Redraws the shown items of a package; reloadImage also takes their pictures anew.
        /// </summary>
        public void ForceRefreshByCloudPkgId(string cloudPkgId, bool reloadImage)
        {
            // Callers may be on any thread; this re-enters itself on the UI thread.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => ForceRefreshByCloudPkgId(cloudPkgId, reloadImage)));
                return;
            }
            // Only tiles on the current page are touched; other pages get fresh tiles when shown.
            foreach (AppsListItem item in ItemsControl.Items.OfType<AppsListItem>())
                if (item.AppItem.CloudPkgId == cloudPkgId)
                    item.Refresh(reloadImage);
        }

        /// <summary>
        /// Fades the item out, then takes it from DataList.
        /// </summary>
        public void FadeOutRemove(AppsListItem item)
        {
            // Animates opacity from its current value to 0 over 400 ms.
            DoubleAnimation fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
            // Removal waits for the fade. The CollectionChanged it raises makes ShowPage rebuild
            // the page, replacing the faded tile.
            fade.Completed += (s, e) => DataList.Remove(item.AppItem);
            item.BeginAnimation(OpacityProperty, fade);
        }

        public static string GetDownloadDir()
        {
            string dir = Path.Combine(Utils.MyPath(), "Downloads");
            // Makes sure the folder exists before a path in it is handed out.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Registers a carrier exe with the engine, so it shows as deployed.
        /// </summary>
        public static void RegisterLocalApp(string path)
        {
            int exitCode = 0;
            // Waits for the exe to finish, but its exit code and success are not looked at.
            Utils.ExecProg(path, "-quiet -register", ref exitCode, true);
        }

        /// <summary>
        /// Downloads the item's package into the download dir, registers it, then launches it or integrates it, and
        /// raises DownloadEnded. segments is passed on to the download manager.
        /// </summary>
        public void DownloadApp(LibraryAppItem appItem, int segments, bool integrate)
        {
            // The file is named after the package id, so a package "abc" lands at
            // Downloads\abc.evtelio.exe.
            string localFile = Path.Combine(GetDownloadDir(), appItem.CloudPkgId + ".evtelio.exe");
            WpfDownloaderLibData data = new WpfDownloaderLibData() { appItem = appItem, lv = this, integrate = integrate };
            // 0 or more marks the item as downloading; -1, set when the download ends, marks it
            // idle.
            appItem.DownloadProgress = 0;
            Downloader downloader = DownloadManager.Instance.Add(appItem.PkgUrl, localFile, segments, data);
            // Raised on the downloader's thread; AppsListItem moves PropertyChanged to the UI
            // thread itself.
            downloader.ProgressChanged += (s, e) => appItem.DownloadProgress = downloader.Progress;
            // Ended is hooked before Start so an early end is not missed.
            downloader.Ended += Downloader_Ended;
            downloader.Start();
        }

        private void Downloader_Ended(object sender, EventArgs e)
        {
            Downloader downloader = (Downloader)sender;
            WpfDownloaderLibData data = (WpfDownloaderLibData)downloader.callerData;
            // Runs on the downloader's thread. With integrate set, it waits for the integration
            // run to exit before posting the UI work.
            if (downloader.State == DownloaderState.Ended) {
                int exitCode = 0;
                RegisterLocalApp(downloader.LocalFile);
                if (data.integrate)
                    Utils.ExecProg(downloader.LocalFile, "-Integrate", ref exitCode, true);
                else
                    Utils.ExecProg(downloader.LocalFile, "");
            }
            // Back on the UI thread for the item, the events and any message box.
            Dispatcher.BeginInvoke(new Action(() => {
                // -1 makes the tile drop its download progress bar.
                data.appItem.DownloadProgress = -1;
                if (downloader.State == DownloaderState.Ended) {
                    EventHandler handler = DownloadEnded;
                    if (handler != null)
                        handler(this, new DownloadEndedEventArgs() { downloaderLibData = data });
                }
                else if (!(downloader.LastError is OperationCanceledException))
                    MessageBox.Show("Failed downloading '" + data.appItem.AppID + "': " + downloader.LastError.Message);
                // Runs on success and failure alike, so every list showing the package refreshes.
                AppStateSingleton.RefreshBroadcastByCloudPkgId(data.appItem.CloudPkgId);
            }));
        }

        /// <summary>
        /// Starts at most max downloads of the list's apps that are not deployed and up to date, each integrated
        /// when done.
        /// </summary>
        public void DownloadAllNonUpToDate(int max)
        {
            int started = 0;
            // ToArray snapshots DataList, which may change while downloads start.
            foreach (LibraryAppItem appItem in DataList.OfType<LibraryAppItem>().ToArray()) {
                // max counts only started downloads: with max 2 and five stale apps, the first two
                // start.
                if (started >= max)
                    break;
                // Skips apps already downloading (progress 0 or more) and apps already deployed
                // and current.
                if (appItem.DownloadProgress >= 0 || AppStateSingleton.IsDeployedAndUpToDate(appItem))
                    continue;
                DownloadApp(appItem, 0, true);
                started++;
            }
        }

        /// <summary>
        /// After the first run of a library app, asks once whether it worked and sends the answer to the service.
        /// </summary>
        public static void VoteRequestIfNeeded(DeployedAppItem appItem)
        {
            // Only apps that came from the library can be voted on.
            if (String.IsNullOrEmpty(appItem.CloudPkgId))
                return;
            // The registry value is written before the question, so each package is asked about
            // once unless sending fails.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Evtelio\Votes")) {
                if (key.GetValue(appItem.CloudPkgId) != null)
                    return;
                key.SetValue(appItem.CloudPkgId, 1, RegistryValueKind.DWord);
            }
            // Yes counts as working, and any other answer as not.
            bool works = MessageBox.Show("Did '" + appItem.AppID + "' work well?", "Vote", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
            // The service call runs on its own thread so the UI does not wait on the network.
            new Thread(() => {
                try {
                    string userName, password;
                    // Uses the signed-in credentials held by LoginSingleton.
                    LoginSingleton.GetUserNamePassword(out userName, out password);
                    using (AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient client = new AppsView.EvtelioOnlineSvc.EvtelioOnlineSvcClient()) {
                        client.LibraryVote(userName, password, appItem.CloudPkgId, works);
                    }
                }
                catch {
                    // Not sent: ask again after the next run.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Evtelio\Votes"))
                        key.DeleteValue(appItem.CloudPkgId, false);
                }
            }).Start();
        }
    }
}
