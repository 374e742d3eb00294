using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Evtelio.Client
{
    /// <summary>
    /// The language the user chose, kept in HKCU\Software\Evtelio.
    /// </summary>
    public static class LangUtils
    {
        private const string LangKey = @"Software\Evtelio";

        /// <summary>
        /// Sets the saved culture as the UI culture of this thread and the threads started after; without one the
        /// system's stays.
        /// </summary>
        public static void LoadCulture()
        {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LangKey, false)) {
                    string name = (key == null) ? null : key.GetValue("Culture") as string;
                    if (String.IsNullOrEmpty(name))
                        return;
                    CultureInfo culture = CultureInfo.GetCultureInfo(name);
                    Thread.CurrentThread.CurrentUICulture = culture;
                    CultureInfo.DefaultThreadCurrentUICulture = culture;
                }
            }
            catch { }
        }

        public static void SaveCulture(string culture)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LangKey)) {
                key.SetValue("Culture", culture);
            }
        }
    }

    /// <summary>
    /// A language the program has strings for: English, and each culture with a satellite of ZalveFen beside it.
    /// </summary>
    public class LangItem
    {
        public string Culture { get; private set; }
        public string DisplayName { get; private set; }
        public string ShortDisplayName { get; private set; }

        private LangItem(CultureInfo culture)
        {
            Culture = culture.Name;
            DisplayName = culture.TextInfo.ToTitleCase(culture.NativeName);
            ShortDisplayName = culture.TwoLetterISOLanguageName.ToUpperInvariant();
        }

        public static List<LangItem> SupportedLangs()
        {
            List<LangItem> langs = new List<LangItem>() { new LangItem(CultureInfo.GetCultureInfo("en")) };
            foreach (string dir in Directory.GetDirectories(Utils.MyPath())) {
                if (!File.Exists(Path.Combine(dir, "ZalveFen.resources.dll")))
                    continue;
                try { langs.Add(new LangItem(CultureInfo.GetCultureInfo(Path.GetFileName(dir)))); }
                catch (CultureNotFoundException) { }
            }
            return langs;
        }

        /// <summary>
        /// The language of a culture name, or of its neutral culture; English when the program has neither.
        /// </summary>
        public static LangItem FromCulture(string name)
        {
            List<LangItem> langs = SupportedLangs();
            string neutral = name.Split('-')[0];
            return langs.FirstOrDefault(l => l.Culture.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? langs.FirstOrDefault(l => l.Culture.Equals(neutral, StringComparison.OrdinalIgnoreCase))
                ?? langs[0];
        }

        public static LangItem FromDisplayName(string displayName)
        {
            return SupportedLangs().FirstOrDefault(l => l.DisplayName == displayName) ?? SupportedLangs()[0];
        }
    }
}
