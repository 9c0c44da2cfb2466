/*
 * Builds the window's strings once from the plan's optional texts. A built-in English default
 * replaces each plan text that is null, empty or whitespace, and the elapsed-time line is
 * formatted from a pattern the plan can supply.
 */
using System;
using System.Globalization;
using jalsaTix.Updater.Contract;

namespace jalsaTix.Updater
{
    /// <summary>
    /// Тексты окна: пустой или отсутствующий текст из плана заменяется
    /// встроенным.
    /// </summary>
    internal sealed class UpdaterText
    {
        /// <summary>
        /// A composite format pattern whose {0} receives the M:SS value.
        /// </summary>
        private readonly string _elapsedPattern;

        /// <summary>
        /// texts may be null, in which case every property takes its default. targetVersion is
        /// inserted only into the default Installing and RebootRequired strings; plan texts are
        /// used exactly as given.
        /// </summary>
        private UpdaterText(InstallPlanTexts texts, string targetVersion)
        {
            Title = Pick(texts?.Title, "jalsaTix");
            Waiting = Pick(texts?.Waiting, "Waiting for jalsaTix to close…");
            Installing = Pick(texts?.Installing, "Installing the jalsaTix update to version " + targetVersion);
            Hint = Pick(texts?.Hint, "This may take a few minutes while Windows checks the installer.");
            _elapsedPattern = Pick(texts?.Elapsed, "Elapsed {0}");
            Skip = Pick(texts?.Skip, "Start without updating");
            Activated = Pick(texts?.Activated, "jalsaTix is updating. The app will open when the update finishes.");
            Ok = Pick(texts?.Ok, "OK");
            RebootRequired = Pick(texts?.RebootRequired, "Restart your computer to finish updating to version " + targetVersion + ".");
            RelaunchFailed = Pick(texts?.RelaunchFailed, "The update is installed. Start jalsaTix from the Start menu.");
            Timeout = Pick(texts?.Timeout, "The installation is taking longer than usual and continues in Windows. Start jalsaTix from the Start menu later.");
            LaunchFailed = Pick(texts?.LaunchFailed, "Could not start jalsaTix. Start it from the Start menu.");
        }

        public string Title { get; }
        public string Waiting { get; }
        public string Installing { get; }
        public string Hint { get; }
        public string Skip { get; }
        public string Activated { get; }
        public string Ok { get; }
        public string RebootRequired { get; }
        public string RelaunchFailed { get; }
        public string Timeout { get; }
        public string LaunchFailed { get; }

        public static UpdaterText From(InstallPlanTexts texts, string targetVersion)
        {
            return new UpdaterText(texts, targetVersion);
        }

        public string Elapsed(TimeSpan elapsed)
        {
            // Negative durations are shown as 0:00.
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            // Всегда {M}:{SS}, даже внутри первой минуты.
            string value = ((int)elapsed.TotalMinutes).ToString(CultureInfo.InvariantCulture)
                + ":" + elapsed.Seconds.ToString("00", CultureInfo.InvariantCulture);
            // Minutes are total minutes and never wrap at an hour: 75 s gives "1:15" and 3725 s
            // gives "62:05". A pattern without {0} comes back without the time.
            try
            {
                return string.Format(CultureInfo.InvariantCulture, _elapsedPattern, value);
            }
            catch (FormatException)
            {
                // A malformed pattern, such as one with an unbalanced brace, throws
                // FormatException. The pattern is then shown followed by the raw value.
                return _elapsedPattern + " " + value;
            }
        }

        private static string Pick(string fromPlan, string fallback)
        {
            // Text made only of whitespace counts as missing.
            return string.IsNullOrWhiteSpace(fromPlan) ? fallback : fromPlan;
        }
    }
}
