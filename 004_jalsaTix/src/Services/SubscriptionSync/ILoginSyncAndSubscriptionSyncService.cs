/*
 * Declares the host that runs the post-login sync and refresh, plus the outcome enums for a login
 * attempt and a subscription sync.
 */
using jalsaTix.Models;
using jalsaTix.Services.Subscriptions;
using jalsaTix.Services.SubscriptionSync;
using System.Threading.Tasks;

namespace jalsaTix.Services.SubscriptionSync;

public interface IPostLoginSyncHost
{
    /// <summary>
    /// isAppLaunch defaults to false, so callers outside app start can omit it.
    /// </summary>
    Task RunPostLoginSyncAndRefreshAsync(bool isAppLaunch = false);
}

public enum LoginStatus
{
    Failed,
    ExistingUser,
    NewUser,
    SessionEnded,
    IdentityUnlinked,
    LinkOfferPending,
    NetworkError
}

public enum SyncStatus
{
    Error,
    Success,
    SubscriptionMustBeUpdated,
    SubscriptionMustBeChecked,
    NotAuthenticated
}
