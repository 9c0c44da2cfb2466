/*
 * Tracks a first-run onboarding funnel whose whole state lives in Preferences, so it survives app
 * restarts. Start opens a run by bumping a generation counter and stamping a UTC start time,
 * ChooseFlow records which path the user took, and Step, Once, MainShown and RecordCreated report
 * events through AnalyticsService while remembering the last step. A run stays active until it is
 * marked complete or more than 30 days pass from its start time. Every event goes through
 * WithCommonParameters, which adds the funnel version, the current flow and a coarse elapsed-time
 * bucket.
 */
using Microsoft.Maui.Storage;
using System.Globalization;

namespace jalsaTix.Services
{
    public static class AnalyticsFunnel
    {
        public const string Version = "1";
        public const string FlowCreate = "create";
        public const string FlowRestore = "restore";
        public const string FlowExisting = "existing";

        private const string KeyStartedAt = "analytics_funnel_started_at";
        private const string KeyFlow = "analytics_funnel_flow";
        private const string KeyLastStep = "analytics_funnel_last_step";
        private const string KeyCompleted = "analytics_funnel_completed";
        private const string KeyOncePrefix = "analytics_funnel_once_";
        private const string KeyGeneration = "analytics_funnel_generation";
        /// <summary>
        /// Upper bound on run age used by IsActive; a run exactly 30 days old still counts as
        /// active because the comparison is &lt;=.
        /// </summary>
        private static readonly TimeSpan s_activeLifetime = TimeSpan.FromDays(30);

        /// <summary>
        /// True only when a parseable start time exists, the completed flag is unset and no more
        /// than s_activeLifetime has passed; a missing or unreadable start time makes it false.
        /// </summary>
        public static bool IsActive =>
            GetStartedAt() is DateTime startedAt &&
            !Preferences.Default.Get(KeyCompleted, false) &&
            DateTime.UtcNow - startedAt <= s_activeLifetime;

        public static void Start()
        {
            // A new run begins only when none is active, so repeated calls during one run keep its
            // start time, flow and once-flags; the generation bump gives Once a fresh key space,
            // e.g. generation 2 becomes 3 and flags stored under 2 no longer match.
            if (!IsActive)
            {
                Preferences.Default.Set(KeyGeneration, Preferences.Default.Get(KeyGeneration, 0) + 1);
                Preferences.Default.Set(KeyStartedAt, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                Preferences.Default.Remove(KeyCompleted);
                Preferences.Default.Remove(KeyFlow);
                Preferences.Default.Remove(KeyLastStep);
            }
            // Sent on every call, including calls that did not open a new run.
            Step("first_run_shown");
        }

        public static void ChooseFlow(string flow)
        {
            // Stored before the event so this event's own "flow" parameter already carries the new
            // choice.
            Preferences.Default.Set(KeyFlow, flow);
            Step("first_run_choice", new Dictionary<string, string> { ["choice"] = flow });
        }

        public static void Step(string eventName, Dictionary<string, string>? parameters = null)
        {
            // The last step is remembered only during an active run, but the event itself is
            // always forwarded.
            if (IsActive)
            {
                Preferences.Default.Set(KeyLastStep, eventName);
            }
            AnalyticsService.TrackEvent(eventName, WithCommonParameters(parameters));
        }

        public static bool Once(
            string eventName,
            Dictionary<string, string>? parameters = null,
            string? onceKey = null)
        {
            // The key joins the current generation with onceKey or the event name, e.g. generation
            // 3 and "main_first_shown" give "analytics_funnel_once_3_main_first_shown".
            string key = KeyOncePrefix
                + Preferences.Default.Get(KeyGeneration, 0).ToString(CultureInfo.InvariantCulture)
                + "_"
                + (onceKey ?? eventName);
            if (Preferences.Default.Get(key, false))
            {
                return false;
            }
            // The flag is set before tracking and whether or not a run is active, so a later call
            // in the same generation returns false even if the first one happened outside an
            // active run.
            Preferences.Default.Set(key, true);
            Step(eventName, parameters);
            return true;
        }

        public static void MainShown()
        {
            // Only the restore flow completes the run here; other flows complete in RecordCreated.
            // Once is evaluated first, so its flag is consumed whatever the flow.
            if (Once("main_first_shown") && GetFlow() == FlowRestore)
            {
                Complete();
            }
        }

        public static void RecordCreated(string recordType)
        {
            // The first record created in a generation completes the run for any flow.
            if (Once("first_record_created", new() { ["record_type"] = recordType }))
            {
                Complete();
            }
        }

        public static void AppBackgrounded(Application? application)
        {
            // Outside an active run nothing is tracked on backgrounding.
            if (!IsActive)
            {
                return;
            }

            AnalyticsService.TrackEvent("app_backgrounded", WithCommonParameters(new Dictionary<string, string>
            {
                ["screen"] = GetTopPageName(application),
                ["last_step"] = Preferences.Default.Get(KeyLastStep, "none")
            }));
        }

        private static void Complete()
        {
            Preferences.Default.Set(KeyCompleted, true);
        }

        private static string GetFlow()
        {
            // No readable start time is reported as the existing flow; once a run has started, the
            // stored flow stays readable even after completion or expiry, defaulting to
            // "undecided" until ChooseFlow runs.
            if (GetStartedAt() == null)
            {
                return FlowExisting;
            }
            return Preferences.Default.Get(KeyFlow, "undecided");
        }

        private static DateTime? GetStartedAt()
        {
            // Parsed with RoundtripKind to match the "o" format written by Start, then normalised
            // to UTC so IsActive and GetElapsedBucket can subtract it from DateTime.UtcNow.
            if (DateTime.TryParse(
                Preferences.Default.Get(KeyStartedAt, string.Empty),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTime startedAt))
            {
                return startedAt.ToUniversalTime();
            }
            return null;
        }

        private static Dictionary<string, string> WithCommonParameters(
            Dictionary<string, string>? parameters)
        {
            // The caller's dictionary is copied, not modified; the three common keys overwrite any
            // caller values of the same name.
            var result = parameters != null
                ? new Dictionary<string, string>(parameters)
                : new Dictionary<string, string>();
            result["funnel_version"] = Version;
            result["flow"] = GetFlow();
            result["elapsed"] = GetElapsedBucket();
            return result;
        }

        private static string GetElapsedBucket()
        {
            if (GetStartedAt() is not DateTime startedAt)
            {
                return "na";
            }

            // Buckets are lower-inclusive, e.g. 3 minutes gives "1_5m" and exactly 24 hours gives
            // "1_7d"; a negative span from a clock set backwards lands in "lt_1m".
            TimeSpan elapsed = DateTime.UtcNow - startedAt;
            if (elapsed < TimeSpan.FromMinutes(1)) return "lt_1m";
            if (elapsed < TimeSpan.FromMinutes(5)) return "1_5m";
            if (elapsed < TimeSpan.FromMinutes(30)) return "5_30m";
            if (elapsed < TimeSpan.FromHours(24)) return "30m_24h";
            if (elapsed < TimeSpan.FromDays(7)) return "1_7d";
            return "gt_7d";
        }

        private static string GetTopPageName(Application? application)
        {
            try
            {
                // A null application or one with no windows leaves page null, reported as "none".
                Page? page = application?.Windows.Count > 0
                    ? application.Windows[0].Page
                    : null;
                if (page == null)
                {
                    return "none";
                }

                System.Collections.Generic.IReadOnlyList<Page>? modalStack =
                    page.Navigation?.ModalStack;
                // The topmost modal page takes precedence over the window's root page.
                if (modalStack?.Count > 0)
                {
                    page = modalStack[^1];
                }

                // Descends through navigation and tab containers towards the visible page, at most
                // 5 levels, stopping at the first page that is neither container or whose current
                // page is null.
                for (int depth = 0; depth < 5 && page != null; depth++)
                {
                    if (page is NavigationPage navigationPage && navigationPage.CurrentPage != null)
                    {
                        page = navigationPage.CurrentPage;
                    }
                    else if (page is TabbedPage tabbedPage && tabbedPage.CurrentPage != null)
                    {
                        page = tabbedPage.CurrentPage;
                    }
                    else
                    {
                        break;
                    }
                }

                return page?.GetType().Name ?? "none";
            }
            catch (Exception)
            {
                // Any exception while walking the page tree becomes "unknown", so the lookup
                // itself does not throw to AppBackgrounded.
                return "unknown";
            }
        }
    }
}
