/*
 * Declares the private set of layout modes, compact, centered and two columns, that
 * SubscriptionPage can choose between.
 */
using Plugin.Fingerprint;
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.Subscriptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Platform;

namespace jalsaTix.Views;

public partial class SubscriptionPage : ContentPage
{
    private enum PageLayout
    {
        Compact,
        Centered,
        TwoColumns
    }
}
