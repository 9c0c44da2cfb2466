namespace jalsaTix.ItemDataLib.Auth;

/// <summary>
/// Handler an OAuth callback URI is routed to.
/// </summary>
public enum OAuthCallbackProvider
{
    Unknown,
    VKID
}
