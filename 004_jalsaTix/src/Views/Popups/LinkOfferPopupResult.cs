/*
 * Records how the link offer popup ended: dismissed, linked, or needing a merge, each case built
 * by its own factory.
 */
using System;

namespace jalsaTix.Views.Popups;

/// <summary>Outcome of the link offer popup.</summary>
public sealed class LinkOfferPopupResult
{
    public bool IsDismissed { get; init; }
    public bool IsLinked { get; init; }
    public Guid? MergeFlowId { get; init; }

    public static LinkOfferPopupResult Dismissed() => new() { IsDismissed = true };
    public static LinkOfferPopupResult Linked() => new() { IsLinked = true };
    /// <summary>
    /// Both flags stay false here, so a non-null MergeFlowId is what marks this case.
    /// </summary>
    public static LinkOfferPopupResult RequireMerge(Guid flowId) => new() { MergeFlowId = flowId };
}
