using System;

namespace jalsaTix.ItemDataLib.Services;

/// <summary>
/// Maps a server probe to the connection status the settings window shows, and decides when
/// the form state is settled enough to be worth checking.
/// </summary>
public static class WebDavConnectionDecision
{
    /// <summary>The connection status a completed server probe corresponds to.</summary>
    public static WebDavConnectionStatus StatusFor(WebDavServerProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        // A cancelled probe clears the status instead of showing an error.
        if (probe.Failure == WebDavProbeFailure.Cancelled) return WebDavConnectionStatus.None;

        return probe.Result switch
        {
            WebDavServerProbeResult.HasV2 => WebDavConnectionStatus.Connected,
            WebDavServerProbeResult.OnlyV1 => WebDavConnectionStatus.ConnectedLegacy,
            WebDavServerProbeResult.Empty => WebDavConnectionStatus.NotFound,
            WebDavServerProbeResult.V2HeaderInvalid => WebDavConnectionStatus.HeaderInvalid,
            _ => probe.Failure == WebDavProbeFailure.Unauthorized
                ? WebDavConnectionStatus.Unauthorized
                : WebDavConnectionStatus.Unreachable,
        };
    }

    /// <summary>
    /// Accepts only an absolute <c>http</c> or <c>https</c> URI with a host. No scheme is guessed
    /// for a bare host, so a wrong value never looks ready to be saved.
    /// </summary>
    public static bool TryParseHost(string? text, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var parsed)) return false;
        // Rejects other schemes such as ftp or file, which Uri.TryCreate accepts as absolute.
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) return false;
        if (string.IsNullOrEmpty(parsed.Host)) return false;

        uri = parsed;
        return true;
    }

    /// <summary>
    /// A check runs only when nothing is busy, a host is set and the form differs from the state
    /// last checked. A settled load additionally needs a password, so it does not fire a request
    /// for a form that is not yet filled in.
    /// </summary>
    public static bool ShouldCheck(WebDavCheckTrigger trigger, WebDavFormSnapshot current,
        WebDavFormSnapshot lastChecked, bool isBusy)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (isBusy || string.IsNullOrWhiteSpace(current.Host)) return false;
        // Manual triggers may check without a password; only the settled trigger waits for one.
        if (trigger == WebDavCheckTrigger.PasswordUnfocused && string.IsNullOrEmpty(current.Password)) return false;
        // Relies on value equality of the snapshot, so an unchanged form is never rechecked.
        return current != lastChecked;
    }
}
