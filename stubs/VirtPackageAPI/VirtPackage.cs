// Stand-in for the virtualization engine's API (VirtPackageAPI). An installed engine keeps one subkey a deployed
// app under HKCU\Software\VOS; this stand-in reads those keys and finds running apps by their carrier's processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace VirtPackageAPI
{
    public class DeployedApp
    {
        public const string VosKey = @"Software\VOS";

        public string AppID;
        public string CarrierExeName;
        public string CloudPkgId;
        public string BuildUid;
        public string Version;
        public string EngineVersion;
        public bool Integrated;

        /// <summary>
        /// The app deployed under this AppID, or null when there is none. The AppID is kept in a value too, since
        /// some registries do not keep the case of key names.
        /// </summary>
        public static DeployedApp FromAppID(string appID)
        {
            if (String.IsNullOrEmpty(appID))
                return null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(VosKey + "\\" + appID, false)) {
                if (key == null)
                    return null;
                return new DeployedApp() {
                    AppID = (string)key.GetValue("AppID", appID),
                    CarrierExeName = (string)key.GetValue("CarrierExeName", ""),
                    CloudPkgId = (string)key.GetValue("CloudPkgId", ""),
                    BuildUid = (string)key.GetValue("BuildUid", ""),
                    Version = (string)key.GetValue("Version", ""),
                    EngineVersion = (string)key.GetValue("EngineVersion", ""),
                    Integrated = Convert.ToInt32(key.GetValue("Integrated", 0)) != 0
                };
            }
        }
    }

    public static class VirtPackage
    {
        public static List<DeployedApp> DeployedApps()
        {
            List<DeployedApp> apps = new List<DeployedApp>();
            using (RegistryKey vos = Registry.CurrentUser.OpenSubKey(DeployedApp.VosKey, false)) {
                if (vos == null)
                    return apps;
                foreach (string name in vos.GetSubKeyNames()) {
                    DeployedApp app = DeployedApp.FromAppID(name);
                    if (app != null)
                        apps.Add(app);
                }
            }
            return apps;
        }

        public struct VIRT_PROCESS
        {
            public int PID;
        }

        public class RunningApp
        {
            public string AppID;
            public List<VIRT_PROCESS> Processes = new List<VIRT_PROCESS>();
            private int vintegrationMode;

            public RunningApp(string appID, int vintegrationMode)
            {
                AppID = appID;
                this.vintegrationMode = vintegrationMode;
            }

            /// <summary>
            /// Nonzero while the app is integrated for this session only (its carrier's -Vintegrate); virt tells
            /// whether one of its processes runs virtualized.
            /// </summary>
            public int GetVintegrationMode(ref bool virt)
            {
                virt = Processes.Count > 0;
                return vintegrationMode;
            }
        }

        public class RunningAppsEnumerator
        {
            public RunningAppsEnumerator()
            {
                // An installed engine has created its key; make sure it is there as it would be.
                Registry.CurrentUser.CreateSubKey(DeployedApp.VosKey).Close();
            }

            /// <summary>
            /// The deployed apps whose carrier exe has running processes.
            /// </summary>
            public List<RunningApp> GetRunningApps()
            {
                List<RunningApp> running = new List<RunningApp>();
                foreach (DeployedApp app in DeployedApps()) {
                    if (String.IsNullOrEmpty(app.CarrierExeName))
                        continue;
                    string procName = Path.GetFileNameWithoutExtension(app.CarrierExeName);
                    Process[] procs = Process.GetProcessesByName(procName);
                    if (procs.Length == 0)
                        continue;
                    int mode = 0;
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DeployedApp.VosKey + "\\" + app.AppID, false)) {
                        if (key != null)
                            mode = Convert.ToInt32(key.GetValue("VintegrationMode", 0));
                    }
                    RunningApp ra = new RunningApp(app.AppID, mode);
                    foreach (Process p in procs)
                        ra.Processes.Add(new VIRT_PROCESS() { PID = p.Id });
                    running.Add(ra);
                }
                return running;
            }
        }
    }
}
