namespace jalsaTix.Services.Forms;

/// <summary>
/// Screen-reader announcements for form events, funnelled through one main-thread,
/// best-effort choke point (accessibility never blocks the form flow).
/// </summary>
public static class FormAnnouncer
{
    /// <summary>
    /// Announces <paramref name="text"/> via the platform semantic screen reader.
    /// Empty strings are ignored; exceptions swallowed — screen-reader failures must
    /// never block save/delete/open.
    /// </summary>
    public static void Announce(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The work is posted rather than run inline, so the caller never waits on the announcement
        // and Announce may be called from any thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                SemanticScreenReader.Default.Announce(text);
            }
            catch
            {
                // best-effort: accessibility must never throw into the form flow
            }
        });
    }
}
