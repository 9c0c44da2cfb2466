/*
 * Handlers a subscription page supplies for subscription errors and RuStore billing init.
 */
using System;


namespace jalsaTix.Subscriptions
{
    internal interface ISubscriptionPage
    {
        void OnEventSubscriptionError(Object sender, EventArgs e);

        void OnEventInitBillingRuStoreSuccess(Object sender, EventArgs e);
    }
}
