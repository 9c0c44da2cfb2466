/*
 * Appends timestamped one-line entries to a text file and keeps the file bounded by trimming it
 * before each append. A null path turns logging off, and any I/O failure is swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace jalsaTix.Updater
{
    /// <summary>
    /// Журнал сам ограничивает свой размер: перед записью, если файл больше
    /// MaxBytes, в нём остаётся хвост KeepBytes, начиная с границы строки.
    /// </summary>
    internal sealed class UpdaterLog
    {
        internal const int MaxBytes = 256 * 1024;
        internal const int KeepBytes = 128 * 1024;

        private readonly string _path;
        private readonly object _gate = new object();

        public UpdaterLog(string path)
        {
            _path = path;
        }

        public void Write(string name, string details = "")
        {
            if (_path == null)
            {
                return;
            }

            try
            {
                // The invariant culture keeps the UTC timestamp format independent of the user's
                // locale.
                string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                string entry = stamp + " " + name + (details.Length == 0 ? string.Empty : " " + details) + "\n";
                lock (_gate)
                {
                    // Trimming happens before appending, so the file can exceed MaxBytes by the
                    // latest entry. The lock only serializes writers that share this instance, and
                    // the text is written as UTF-8 without a byte order mark.
                    Truncate(_path);
                    File.AppendAllText(_path, entry, new UTF8Encoding(false));
                }
            }
            catch (Exception)
            {
                // Журнал никогда не роняет установку.
            }
        }

        internal static void Truncate(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= MaxBytes)
            {
                return;
            }

            var tail = new byte[KeepBytes];
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The length is above MaxBytes here, so seeking KeepBytes back from the end stays
                // inside the file.
                input.Seek(-KeepBytes, SeekOrigin.End);
                int filled = 0;
                while (filled < tail.Length)
                {
                    int read = input.Read(tail, filled, tail.Length - filled);
                    if (read == 0)
                    {
                        break;
                    }
                    filled += read;
                }
            }

            int boundary = Array.IndexOf(tail, (byte)'\n');
            // The first newline ends a line that may have been cut. That newline and everything
            // before it are dropped; for example, with the first '\n' at index 40, the rewritten
            // file holds 131031 of the 131072 tail bytes. With no newline, the whole tail is kept.
            int offset = boundary < 0 ? 0 : boundary + 1;
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                output.Write(tail, offset, tail.Length - offset);
            }
        }
    }
}
