using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SvcApp = AppsView.EvtelioOnlineSvc.App;

namespace Evtelio.Client.AppsView
{
    /// <summary>
    /// An app of the online library. It shows the icon cached as LibCache.Icons\&lt;CloudPkgId&gt;.icon.
    /// </summary>
    public class LibraryAppItem : AppItem
    {
        public string PkgUrl { get; set; }
        /// <summary>
        /// The item belongs to the account's own list (its favorites) rather than the catalog.
        /// </summary>
        public bool MyApp { get; set; }

        protected void Fill(SvcApp app, string category)
        {
            AppID = app.AppID;
            CloudPkgId = app.PkgId;
            BuildUid = app.BuildUid;
            Version = app.Version;
            Category = category ?? app.Category;
            ImageUrl = app.IconUrl;
            PkgUrl = app.PkgUrl;
            LoadIcon();
        }

        private void LoadIcon()
        {
            if (!String.IsNullOrEmpty(CloudPkgId))
                Image = LoadImage(CacheFile("LibCache.Icons", CloudPkgId));
        }

        public static LibraryAppItem FromLibApp(SvcApp app, string category)
        {
            LibraryAppItem item = new LibraryAppItem();
            item.Fill(app, category);
            return item;
        }

        public static LibraryAppItem[] FromLibApps(SvcApp[] apps)
        {
            return FromLibApps(apps, null, false);
        }

        public static LibraryAppItem[] FromLibApps(SvcApp[] apps, bool myApps)
        {
            return FromLibApps(apps, null, myApps);
        }

        /// <summary>
        /// A null category keeps each app's own.
        /// </summary>
        public static LibraryAppItem[] FromLibApps(SvcApp[] apps, string category, bool myApps)
        {
            return apps.Select(app => {
                LibraryAppItem item = FromLibApp(app, category);
                item.MyApp = myApps;
                return item;
            }).ToArray();
        }

        /// <summary>
        /// The items saved in a cache file, or null when it cannot be read.
        /// </summary>
        public static LibraryAppItem[] LoadObjects(string file)
        {
            try {
                LibraryAppItem[] items;
                using (FileStream fs = File.OpenRead(file)) {
                    items = (LibraryAppItem[])new XmlSerializer(typeof(LibraryAppItem[])).Deserialize(fs);
                }
                foreach (LibraryAppItem item in items)
                    item.LoadIcon();
                return items;
            }
            catch { return null; }
        }

        public static void SaveObjects(string file, LibraryAppItem[] items)
        {
            using (FileStream fs = File.Create(file)) {
                new XmlSerializer(typeof(LibraryAppItem[])).Serialize(fs, items);
            }
        }
    }

    /// <summary>
    /// A newer build in the library of an app that is deployed here.
    /// </summary>
    public class UpdateAppItem : LibraryAppItem
    {
        public DeployedAppItem deployedAppItem;

        public static new UpdateAppItem FromLibApp(SvcApp app, string category)
        {
            UpdateAppItem item = new UpdateAppItem();
            item.Fill(app, category);
            return item;
        }
    }
}
