namespace jalsaTix.Updater
{
    /// <summary>Чистые правила решений без Win32-зависимостей.</summary>
    public static class UpdaterRules
    {
        /// <summary>
        /// Installer exit code meaning success with a reboot still required.
        /// </summary>
        public const int RebootRequiredCode = 3010;
        /// <summary>
        /// Installer exit code meaning success with a reboot already started.
        /// </summary>
        public const int RestartInitiatedCode = 1641;

        /// <summary>
        /// Причина остановиться до запуска инсталлятора или <c>null</c>.
        /// «Не завершилось главное» идёт первым: после него ничего уже не проверяем.
        /// </summary>
        public static string OutcomeBeforeInstall(
            bool appExited, bool installerVerified, bool otherInstance, bool shuttingDown,
            bool appExists, bool installerBusy)
        {
            // The order of these checks sets which reason is reported when several hold at once.
            if (!appExited) return "appDidNotExit";
            if (!installerVerified) return "verifyFailed";
            if (otherInstance) return "otherInstance";
            if (shuttingDown) return "shuttingDown";
            if (!appExists) return "appRemoved";
            if (installerBusy) return "installerBusy";
            return null;
        }

        /// <summary>
        /// Запускать ли приложение после установки: не запускаем после отказов,
        /// пропуска, тайм-аута и когда инсталлятор требует перезагрузку.
        /// </summary>
        public static bool ShouldRelaunch(
            bool relaunchAlways, bool activated, string outcome, int? msiExitCode, bool waitedPastTimeout)
        {
            // The app is not started after any of these outcomes.
            if (outcome == "appDidNotExit" || outcome == "otherInstance" || outcome == "shuttingDown"
                || outcome == "appRemoved" || outcome == "skipped" || outcome == "timeout")
            {
                return false;
            }

            // Инсталлятор требует перезагрузку или уже начал её.
            if (msiExitCode == RebootRequiredCode || msiExitCode == RestartInitiatedCode)
            {
                return false;
            }

            // Within the timeout a relaunch happens if always requested or if a second launch
            // asked for it; after the timeout only an explicit activation leads to a relaunch.
            if (!waitedPastTimeout)
            {
                return relaunchAlways || activated;
            }

            return activated;
        }

        /// <summary>Успех без перезагрузки.</summary>
        public static bool IsInstalledWithoutReboot(string outcome, int? msiExitCode)
        {
            // A reboot code counts as not installed without reboot, even though the installation
            // succeeded.
            return outcome == "msiexecExited" && msiExitCode == 0;
        }
    }
}
