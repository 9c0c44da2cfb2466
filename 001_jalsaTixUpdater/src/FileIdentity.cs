namespace jalsaTix.Updater
{
    /// <summary>
    /// Один и тот же файл может называться разными путями (короткие имена и
    /// т. п.), поэтому сравниваются том и индекс файла, а не строки путей.
    /// </summary>
    internal static class FileIdentity
    {
        public static bool AreSame(string first, string second)
        {
            // False when either file cannot be opened or read, so an unreadable path never counts
            // as the same file.
            return TryRead(first, out var a)
                && TryRead(second, out var b)
                && a.VolumeSerialNumber == b.VolumeSerialNumber
                && a.FileIndexHigh == b.FileIndexHigh
                && a.FileIndexLow == b.FileIndexLow;
        }

        private static bool TryRead(string path, out NativeMethods.ByHandleFileInformation information)
        {
            information = default(NativeMethods.ByHandleFileInformation);
            // Only attributes are read and all sharing modes are allowed, so the call works on
            // files held open by others; backup semantics lets directories open as well.
            using (SafeFileIdentityHandle handle = NativeMethods.CreateFileW(
                path, NativeMethods.FILE_READ_ATTRIBUTES,
                NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE | NativeMethods.FILE_SHARE_DELETE,
                System.IntPtr.Zero, NativeMethods.OPEN_EXISTING,
                NativeMethods.FILE_FLAG_BACKUP_SEMANTICS, System.IntPtr.Zero))
            {
                return !handle.IsInvalid && NativeMethods.GetFileInformationByHandle(handle, out information);
            }
        }
    }
}
