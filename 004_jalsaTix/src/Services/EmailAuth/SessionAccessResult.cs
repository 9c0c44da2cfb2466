namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// An access token of the jalsaTix session, or why there is none.
/// </summary>
public sealed record SessionAccessResult(SessionAccessStatus Status, string? AccessToken = null)
{
    public bool IsValid => Status == SessionAccessStatus.Valid && !string.IsNullOrEmpty(AccessToken);
}
