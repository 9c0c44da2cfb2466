using jalsaTix.ViewModels;

namespace jalsaTix.Services;

/// <summary>
/// Holds the subscription page's view model at service level, so a reopened page reuses the plans
/// already loaded instead of starting from an empty list.
/// </summary>
public sealed class SubscriptionService
{
    public static SubscriptionService Instance { get; } = new SubscriptionService();

    private SubscriptionsViewModel? m_viewModel;

    /// <summary>The cached view model; the first read creates it, which starts its first load.</summary>
    public SubscriptionsViewModel? ViewModel => m_viewModel ??= new SubscriptionsViewModel();

    /// <summary>Reloads the plans from the server into the cached view model.</summary>
    public Task GetSubscriptionsAsync() => ViewModel!.LoadSubscriptionsAsync();
}
