// Stand-in for the PeFile library: reads the icon of a PE file through the framework's shell icon lookup.
using System;
using System.Drawing;
using System.IO;

namespace PeFile
{
    public static class PeIcon
    {
        /// <summary>
        /// The icon of the file as a picture, or null when the file has none or cannot be read.
        /// </summary>
        public static Image LoadPeIcon(string path)
        {
            try {
                if (!File.Exists(path))
                    return null;
                using (Icon icon = Icon.ExtractAssociatedIcon(path)) {
                    return (icon == null) ? null : icon.ToBitmap();
                }
            }
            catch { return null; }
        }
    }
}
