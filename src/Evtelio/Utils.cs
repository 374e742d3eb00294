using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Evtelio
{
    public static class Utils
    {
        private static Mutex singleInstanceMutex;

        /// <summary>
        /// True for the first process that asks under this name; the named mutex is held for the process's life.
        /// </summary>
        public static bool IsSingleInstance(string name)
        {
            bool createdNew;
            Mutex mutex = new Mutex(true, name, out createdNew);
            if (createdNew)
                singleInstanceMutex = mutex;
            else
                mutex.Close();
            return createdNew;
        }

        /// <summary>
        /// The folder the client keeps its files in: the running program's folder.
        /// </summary>
        public static string MyPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string PeVersion(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        public static void ShellExec(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Starts a program; false when it cannot be started. Only when wait is set does it wait and set exitCode.
        /// </summary>
        public static bool ExecProg(string path, string args, ref int exitCode, bool wait)
        {
            try {
                using (Process p = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false })) {
                    if (wait) {
                        p.WaitForExit();
                        exitCode = p.ExitCode;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        public static bool ExecProg(string path, string args)
        {
            int exitCode = 0;
            return ExecProg(path, args, ref exitCode, false);
        }

        public static void CopyStream(Stream s1, Stream s2)
        {
            s1.CopyTo(s2);
        }

        public static void KillFile(string path)
        {
            try { File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Compares dotted versions number by number, a missing part counting as 0: below, at or above 0.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); ++i) {
                long na = 0, nb = 0;
                if (i < pa.Length) long.TryParse(pa[i], out na);
                if (i < pb.Length) long.TryParse(pb[i], out nb);
                if (na != nb)
                    return na < nb ? -1 : 1;
            }
            return 0;
        }
    }
}
