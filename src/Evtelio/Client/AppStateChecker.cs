using Evtelio.Client.AppsView;

namespace Evtelio.Client
{
    /// <summary>
    /// How the lists learn an app's state from the main window, which owns the deployed and favorite lists.
    /// </summary>
    public class AppStateChecker
    {
        public delegate bool DelegateAppStateCheck(AppItem appItem);
        public delegate void DelegateRefreshBroadcast(string cloudPkgId);

        public DelegateAppStateCheck IsFavorite;
        public DelegateAppStateCheck IsDeployed;
        public DelegateAppStateCheck IsDeployedAndUpToDate;
        public DelegateRefreshBroadcast RefreshBroadcastByCloudPkgId;
    }

    public class AppStateSingleton
    {
        private static readonly AppStateSingleton instance = new AppStateSingleton();
        public readonly AppStateChecker appState = new AppStateChecker();

        public static AppStateSingleton Instance
        {
            get { return instance; }
        }

        public static bool IsDeployedAndUpToDate(AppItem appItem)
        {
            AppStateChecker.DelegateAppStateCheck check = instance.appState.IsDeployedAndUpToDate;
            return check != null && check(appItem);
        }

        public static void RefreshBroadcastByCloudPkgId(string cloudPkgId)
        {
            AppStateChecker.DelegateRefreshBroadcast refresh = instance.appState.RefreshBroadcastByCloudPkgId;
            if (refresh != null)
                refresh(cloudPkgId);
        }
    }
}
