namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// Outcome of asking <see cref="SessionRefresher"/> for an access token. Expired, Revoked and
/// IdentityUnlinked end the session; NetworkError keeps it for a later try.
/// </summary>
public enum SessionAccessStatus
{
    Valid,
    NoSession,
    NetworkError,
    Expired,
    Revoked,
    IdentityUnlinked
}
