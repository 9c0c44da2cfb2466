/*
 * Decides whether a process image path lies inside the install folder by comparing normalized
 * paths as case-insensitive prefixes. Normalize makes the path absolute with GetFullPath, then
 * expands short names through GetLongPathNameW, and returns its input unchanged at any stage it
 * cannot complete.
 */
using System;
using System.Text;

namespace jalsaTix.Updater
{
    internal static class InstallPaths
    {
        /// <summary>Учитывает регистр и короткие имена, завершающий разделитель не даёт матчить соседний каталог.</summary>
        public static bool IsInside(string imagePath, string installFolder)
        {
            string folder = Normalize(installFolder);
            // The trailing separator matters: "C:\App" becomes "C:\App\", so "C:\App2\x.exe" does
            // not match.
            if (!folder.EndsWith("\\", StringComparison.Ordinal))
            {
                folder += "\\";
            }

            return Normalize(imagePath).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        public static string Normalize(string path)
        {
            string full;
            try
            {
                full = System.IO.Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is System.IO.PathTooLongException)
            {
                full = path;
            }

            return ToLongForm(full);
        }

        private static string ToLongForm(string path)
        {
            var buffer = new StringBuilder(260);
            // A buffer that is too small makes the call return the required size including the
            // terminator, so it is retried once with that size. Zero means failure, for example a
            // path that does not exist, and the input is kept.
            int written = NativeMethods.GetLongPathNameW(path, buffer, buffer.Capacity);
            if (written > buffer.Capacity)
            {
                buffer = new StringBuilder(written);
                written = NativeMethods.GetLongPathNameW(path, buffer, buffer.Capacity);
            }

            return written > 0 && written <= buffer.Capacity ? buffer.ToString() : path;
        }
    }
}
