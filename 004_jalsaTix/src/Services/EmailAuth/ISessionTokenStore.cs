namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// Where the jalsaTix session's tokens are kept between runs.
/// </summary>
public interface ISessionTokenStore
{
    /// <summary>The stored set, or null when no complete set is stored.</summary>
    Task<SessionTokenSet?> LoadAsync();

    Task SaveAsync(SessionTokenSet tokens);

    Task ClearAsync();
}
