using System.Drawing;
using VirtPackageAPI;

namespace Evtelio.Client.AppsView
{
    public class DeployedAppItem : AppItem
    {
        public string CarrierExeName { get; set; }
        public string EngineVersion { get; set; }

        /// <summary>
        /// A thumbnail set through ThumbApp shows in place of the picture given.
        /// </summary>
        public override Image Image
        {
            get { return base.Image; }
            set { base.Image = LoadImage(CacheFile("LibCache.Thumbs", AppID)) ?? value; }
        }

        public static DeployedAppItem FromDeployedApp(DeployedApp dApp)
        {
            if (dApp == null)
                return null;
            return new DeployedAppItem() {
                AppID = dApp.AppID,
                CloudPkgId = dApp.CloudPkgId,
                BuildUid = dApp.BuildUid,
                Version = dApp.Version,
                CarrierExeName = dApp.CarrierExeName,
                EngineVersion = dApp.EngineVersion
            };
        }

        public bool IsIntegrated()
        {
            DeployedApp dApp = DeployedApp.FromAppID(AppID);
            return dApp != null && dApp.Integrated;
        }
    }

    /// <summary>
    /// A deployed app with running processes.
    /// </summary>
    public class RunningAppItem : DeployedAppItem
    {
    }
}
