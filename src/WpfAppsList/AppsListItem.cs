/*
 * One tile of an AppsList, built in code: picture, name, a progress bar and a state line. It stays
 * current by listening to the item's PropertyChanged while loaded. Actions() picks the
 * AppActionType values that apply from the item's kind, busy state and favorite state. The context
 * menu lists them all and a double-click takes the first, each sent to AppsList.OnAppAction. The
 * bar serves downloads, driven by AppItem.DownloadProgress, and other work the host starts with
 * BeginProgressBar; cancelable tells the two apart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Evtelio.Client;
using Evtelio.Client.AppsView;

namespace WpfAppsList
{
    /// <summary>
    /// The menu label is found with ActionLabels[(int)action], so each value's position must match
    /// its label; both hold 17 entries.
    /// </summary>
    public enum AppActionType
    {
        AddAndLaunch, AddAndIntegrate, Run, Download, MyBoxAdd, MyBoxRemove, Properties, Remove, CleanData, Stop,
        EditInPackageEditor, IntegrateTemporarily, Integrate, CreateShortcuts, OpenExeLocalDir, SetThumbnail, ResetThumbnail
    }

    /// <summary>
    /// One app of an AppsList: its picture, name and state, and the actions that fit it (double-click for the
    /// first, the context menu for all).
    /// </summary>
    public class AppsListItem : UserControl
    {
        /// <summary>
        /// One label per AppActionType, in the enum's order. Download reads "Cancel download"
        /// because it is only offered while a download runs.
        /// </summary>
        private static readonly string[] ActionLabels = {
            "Add and launch", "Add and integrate", "Run", "Cancel download", "Add to favorites", "Remove from favorites",
            "Properties", "Remove", "Clear data", "Stop", "Edit in package editor", "Integrate for this session",
            "Integrate", "Create shortcuts...", "Open file location", "Use library icon", "Use program icon"
        };
        private readonly AppsList appsList;
        private readonly TextBlock nameLbl;
        private readonly TextBlock stateLbl;
        /// <summary>
        /// True while a download, or other work the host marked cancelable, owns the progress bar.
        /// </summary>
        private bool cancelable;

        public AppItem AppItem { get; private set; }
        public Image Image { get; private set; }
        public ProgressBar ProgressBar { get; private set; }

        public AppsListItem(AppsList appsList, AppItem appItem)
        {
            this.appsList = appsList;
            AppItem = appItem;
            // 106 by 116 plus the 2-pixel margin on each side gives the 110 by 120 cell AppsList
            // divides its area by.
            Width = 106;
            Height = 116;
            Margin = new Thickness(2);
            Background = Brushes.Transparent;
            Image = new Image() { Width = 48, Height = 48, Margin = new Thickness(4) };
            nameLbl = new TextBlock() { TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.Bold };
            stateLbl = new TextBlock() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 10, Foreground = Brushes.Gray };
            // Hidden, not Collapsed, keeps the bar's space so the text does not shift. Actions()
            // also treats a visible bar as busy.
            ProgressBar = new ProgressBar() { Height = 8, Margin = new Thickness(4, 2, 4, 0), Maximum = 100, Visibility = Visibility.Hidden };
            StackPanel panel = new StackPanel();
            foreach (UIElement element in new UIElement[] { Image, nameLbl, ProgressBar, stateLbl })
                panel.Children.Add(element);
            Content = panel;
            // For example "Notepad 1.2", or just the name when there is no version.
            ToolTip = appItem.AppID + (String.IsNullOrEmpty(appItem.Version) ? "" : " " + appItem.Version);
            ContextMenu = new ContextMenu();
            ContextMenuOpening += AppsListItem_ContextMenuOpening;
            MouseDoubleClick += AppsListItem_MouseDoubleClick;
            // Listens only while in the visual tree, so a tile dropped from the page by ShowPage
            // stops listening.
            Loaded += (s, e) => AppItem.PropertyChanged += AppItem_PropertyChanged;
            Unloaded += (s, e) => AppItem.PropertyChanged -= AppItem_PropertyChanged;
            // Fills the tile at once, before Loaded, so it shows the current state from the start.
            Refresh(true);
            ShowDownloadProgress();
        }

        public static string CacheRoot(string libraryName)
        {
            // For example "LibCache.Public" for a library named Public.
            return "LibCache." + libraryName;
        }

        public void BeginProgressBar(bool indeterminate, bool cancelable)
        {
            // Also remembers whether this bar belongs to cancelable work, which Actions() and
            // ShowDownloadProgress read.
            this.cancelable = cancelable;
            ProgressBar.IsIndeterminate = indeterminate;
            ProgressBar.Value = 0;
            ProgressBar.Visibility = Visibility.Visible;
        }

        public void EndProgressBar()
        {
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Visibility = Visibility.Hidden;
        }

        private void ShowDownloadProgress()
        {
            // An idle download hides only a cancelable bar, so a bar for other host work stays up.
            if (AppItem.DownloadProgress < 0) {
                if (cancelable)
                    EndProgressBar();
                return;
            }
            // A download takes over the bar as determinate and cancelable when it is hidden or
            // held by non-cancelable work.
            if (ProgressBar.Visibility != Visibility.Visible || !cancelable)
                BeginProgressBar(false, true);
            ProgressBar.IsIndeterminate = false;
            // DownloadProgress fits the bar's 0 to 100 range.
            ProgressBar.Value = AppItem.DownloadProgress;
        }

        private void AppItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // PropertyChanged may come from the downloader's thread, so the update is posted to
            // the UI thread.
            Dispatcher.BeginInvoke(new Action(() => {
                if (e.PropertyName == "DownloadProgress")
                    ShowDownloadProgress();
                // Every change redraws the text; only an "Image" change decodes the picture again.
                Refresh(e.PropertyName == "Image");
            }));
        }

        /// <summary>
        /// Shows the item's name and state anew; includeImage takes its picture anew too.
        /// </summary>
        public void Refresh(bool includeImage)
        {
            nameLbl.Text = AppItem.AppID;
            stateLbl.Text = StateText();
            if (includeImage)
                Image.Source = ToImageSource(AppItem.Image);
        }

        /// <summary>
        /// An item of the account's own list is a favorite; any other is one when the main window says so.
        /// </summary>
        private bool IsFavorite()
        {
            LibraryAppItem libraryAppItem = AppItem as LibraryAppItem;
            // Items of the account's own list are favorites without asking the main window.
            if (libraryAppItem != null && libraryAppItem.MyApp)
                return true;
            AppStateChecker.DelegateAppStateCheck isFavorite = AppStateSingleton.Instance.appState.IsFavorite;
            // The check is a delegate the main window may not have set yet; unset means not a
            // favorite.
            return isFavorite != null && isFavorite(AppItem);
        }

        private string StateText()
        {
            List<string> state = new List<string>();
            // Parts are joined with commas. A running, integrated favorite reads "Running,
            // Integrated, Favorite"; with no parts the line is empty.
            if (AppItem is DeployedAppItem) {
                if (AppItem.IsRunning)
                    state.Add("Running");
                if (AppItem.IntegrationMode == AppIntegrationMode.Integrated)
                    state.Add("Integrated");
                else if (AppItem.IntegrationMode == AppIntegrationMode.Temporarily)
                    state.Add("Integrated for this session");
            }
            else if (AppItem is UpdateAppItem)
                state.Add("Update " + AppItem.Version);
            else if (AppStateSingleton.IsDeployedAndUpToDate(AppItem))
                state.Add("Deployed");
            else {
                // Deployed but not current means a newer version is on offer.
                AppStateChecker.DelegateAppStateCheck isDeployed = AppStateSingleton.Instance.appState.IsDeployed;
                if (isDeployed != null && isDeployed(AppItem))
                    state.Add("Update available");
            }
            if (IsFavorite())
                state.Add("Favorite");
            return String.Join(", ", state);
        }

        /// <summary>
        /// The actions that fit the item and its state, the default one first.
        /// </summary>
        private List<AppActionType> Actions()
        {
            List<AppActionType> actions = new List<AppActionType>();
            // A visible bar, from a download or other work, means the tile is busy.
            bool busy = ProgressBar.Visibility == Visibility.Visible;
            bool hasPkg = !String.IsNullOrEmpty(AppItem.CloudPkgId);
            if (AppItem is DeployedAppItem) {
                // A busy deployed app offers nothing: the menu does not open and a double-click
                // does nothing.
                if (busy)
                    return actions;
                actions.Add(AppActionType.Run);
                if (AppItem.IsRunning)
                    actions.Add(AppActionType.Stop);
                if (AppItem.IntegrationMode == AppIntegrationMode.Nonintegrated) {
                    actions.Add(AppActionType.Integrate);
                    actions.Add(AppActionType.IntegrateTemporarily);
                }
                actions.AddRange(new AppActionType[] { AppActionType.CreateShortcuts, AppActionType.OpenExeLocalDir,
                    AppActionType.EditInPackageEditor, AppActionType.CleanData, AppActionType.Remove });
                if (hasPkg)
                    actions.AddRange(new AppActionType[] { AppActionType.SetThumbnail, AppActionType.ResetThumbnail });
            }
            else if (AppItem is LibraryAppItem) {
                // While busy, a library app offers only cancelling, and only when the work is
                // cancelable.
                if (busy) {
                    if (cancelable)
                        actions.Add(AppActionType.Download);
                    return actions;
                }
                // Run comes first when the app is current, so a double-click runs it; otherwise it
                // adds and launches.
                if (AppStateSingleton.IsDeployedAndUpToDate(AppItem))
                    actions.Add(AppActionType.Run);
                else {
                    actions.Add(AppActionType.AddAndLaunch);
                    actions.Add(AppActionType.AddAndIntegrate);
                }
            }
            // Package-backed items get a favorite toggle. Items of any other kind get only this
            // and Properties.
            if (hasPkg)
                actions.Add(IsFavorite() ? AppActionType.MyBoxRemove : AppActionType.MyBoxAdd);
            // Properties is always last, so any item that is not busy has at least one action.
            actions.Add(AppActionType.Properties);
            return actions;
        }

        private void AppsListItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ContextMenu.Items.Clear();
            foreach (AppActionType action in Actions()) {
                MenuItem menuItem = new MenuItem() { Header = ActionLabels[(int)action] };
                AppActionType chosen = action;
                // Each click handler keeps the action of its own menu item.
                menuItem.Click += (s, args) => appsList.OnAppAction(this, chosen);
                ContextMenu.Items.Add(menuItem);
            }
            // With no actions, marking the event handled keeps an empty menu from opening.
            if (ContextMenu.Items.Count == 0)
                e.Handled = true;
        }

        private void AppsListItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            List<AppActionType> actions = Actions();
            // The first action is the default one.
            if (actions.Count > 0)
                appsList.OnAppAction(this, actions[0]);
        }

        internal static ImageSource ToImageSource(System.Drawing.Image image)
        {
            if (image == null)
                return null;
            MemoryStream ms = new MemoryStream();
            // System.Drawing images cannot be used by two threads at once, so the save is locked
            // on the image.
            lock (image) { image.Save(ms, ImageFormat.Png); }
            ms.Position = 0;
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream at EndInit, so the bitmap no longer reads from it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
