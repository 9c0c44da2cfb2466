/*
 * Drives the subscription parts of the app against the server from the shared "app" collection
 * fixture. One test loads the plan list and checks its three identifiers, in order, and that every
 * plan has a positive price and device count. The other registers a new e-mail account through the
 * view model and starts a T-Bank order. It then watches that order's status go from pending to
 * failed and checks that a sync afterwards leaves no active or server-confirmed subscription. The
 * session is cleared before and after each test, so neither inherits the other's sign-in.
 */
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.TBankPayment;
using jalsaTix.ViewModels;
using Xunit;
using Subs = jalsaTix.Subscriptions.Subscriptions;

namespace App.Account.Tests;

/// <summary>Jobs 45, 46 (jobs.md H): plans from the server; a T-Bank purchase that is never paid.</summary>
[Collection("app")]
public class SubscriptionJobTests(AppFixture app) : IAsyncLifetime
{
    public Task InitializeAsync() => TalvetecSession.ClearAsync();
    public Task DisposeAsync() => TalvetecSession.ClearAsync();

    [Fact]
    public async Task Job45_PlansLoadedFromServer()
    {
        Assert.True(await Subs.Instance.InitTALVETECSubscriptionAsync());
        var plans = Subs.Instance.ListSubscriptions.Where(s => s.IsTALVETEC).ToList();
        Assert.Equal(["optimum_1m", "optimum_6m", "optimum_12m"], plans.Select(p => p.ID));
        Assert.All(plans, p => Assert.True(p.Price > 0 && p.MaxDevices > 0));
    }

    /// <summary>
    /// The purchase path after sign-in (SubscriptionsViewModel.SubscribeTBankAsync, then the
    /// payment wait): the order stays pending, then fails; the sync leaves no subscription.
    /// </summary>
    [Fact]
    public async Task Job46_UnpaidTBankOrder_LeavesNoSubscription()
    {
        var email = $"u{Guid.NewGuid():N}@example.test";
        var signUp = new EmailAuthViewModel(EmailAuthStep.Register) { Email = email, NewPassword = "Buyer-Pass-123", IsConsentAccepted = true };
        await signUp.SubmitAsync();
        // The first submit makes the server print a registration code for this address; it is read
        // from the console, and the second submit confirms it and must yield a session.
        signUp.Code = app.Server.Code(email, "registration");
        Assert.NotNull((await signUp.SubmitAsync())?.Session);

        var init = await new SubscriptionsViewModel().SubscribeTBankAsync("optimum_1m", autoRenew: false);
        Assert.True(init.Success, $"init: {init.HttpStatusCode} {init.ErrorCode}");
        Assert.False(string.IsNullOrEmpty(init.PaymentUrl));

        // The auth info resolved after the e-mail sign-in must name the jalsatix provider; the
        // same info is used for both status calls.
        var auth = (await TBankPaymentService.ResolveAuthInfoAsync())!.Value;
        Assert.Equal("jalsatix", auth.Provider);
        var payments = new TBankPaymentService();
        Assert.Equal("pending", (await payments.GetPaymentStatusAsync(init.OrderId!, auth))?.Outcome);
        // The fixture starts the server with one pending second, so polling every 250 ms within 15
        // seconds sees the order turn "failed".
        Assert.Equal("failed", (await payments.PollPaymentStatusAsync(init.OrderId!, auth, timeoutSeconds: 15, pollIntervalMs: 250))?.Outcome);

        Assert.Equal(SyncStatus.SubscriptionMustBeChecked, await new SubscriptionSyncService().SyncAsync());
        Assert.False(Subs.Instance.IsSubscriptionActive());
        Assert.False(Subs.Instance.IsServerConfirmedSubscriptionActive());
        Assert.Equal(Subs.TypeSubscription.None, Subs.Instance.GetCurrentTypeSubscription());
    }
}
