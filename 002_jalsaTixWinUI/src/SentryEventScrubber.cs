/*
 * Redacts Sentry events in place, covering message text, extras and tags, and returns the same
 * event. Breadcrumbs are rebuilt as new objects with a scrubbed message and data. All actual
 * redaction is delegated to SentryPiiScrubber.
 */
using System.Collections.Generic;
using jalsaTix.ItemDataLib.Diagnostics;
using Sentry;

namespace jalsaTix.WinUI;

/// <summary>
/// Removes personal data from Sentry events and breadcrumbs before they are sent.
/// </summary>
internal static class SentryEventScrubber
{
    public static SentryEvent Scrub(SentryEvent sentryEvent)
    {
        if (sentryEvent.Message is not null)
        {
            sentryEvent.Message.Message = SentryPiiScrubber.ScrubText(sentryEvent.Message.Message);
            sentryEvent.Message.Formatted = SentryPiiScrubber.ScrubText(sentryEvent.Message.Formatted);
        }

        // Keys are copied to a list first because SetExtra writes to the same dictionary while the
        // loop runs.
        foreach (var key in new List<string>(sentryEvent.Extra.Keys))
        {
            var value = sentryEvent.Extra[key];
            // Non-string extras are scrubbed as their ToString text, and a null value stays null.
            var scrubbed = SentryPiiScrubber.ScrubByKey(key, value as string ?? value?.ToString());
            sentryEvent.SetExtra(key, scrubbed);
        }

        foreach (var key in new List<string>(sentryEvent.Tags.Keys))
        {
            var scrubbed = SentryPiiScrubber.ScrubByKey(key, sentryEvent.Tags[key]);
            // A null result leaves the original tag in place, whereas in breadcrumb data a null
            // result drops the entry.
            if (scrubbed is not null)
                sentryEvent.SetTag(key, scrubbed);
        }

        return sentryEvent;
    }

    public static Breadcrumb ScrubBreadcrumb(Breadcrumb breadcrumb)
    {
        var message = SentryPiiScrubber.ScrubText(breadcrumb.Message);

        Dictionary<string, string>? data = null;
        if (breadcrumb.Data is not null)
        {
            data = new Dictionary<string, string>();
            foreach (var pair in breadcrumb.Data)
            {
                var scrubbed = SentryPiiScrubber.ScrubByKey(pair.Key, pair.Value);
                if (scrubbed is not null)
                    data[pair.Key] = scrubbed;
            }
        }

        // A breadcrumb without a Type gets "default".
        return new Breadcrumb(message, breadcrumb.Type ?? "default", data, breadcrumb.Category, breadcrumb.Level);
    }
}
