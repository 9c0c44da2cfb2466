/*
 * Decides how a just-saved record is brought to the user's attention. Both overloads check, in
 * order, whether the list is available, whether the record is visible in it and whether a search
 * query may be hiding it. They differ only in what chooses opening over highlighting.
 */
using jalsaTix.ItemDataLib.Layout;

namespace jalsaTix.ItemDataLib.Forms;

public static class PostSaveRevealDecision
{
    public static PostSaveAction Resolve(
        bool isCompact,
        ContentPaneCount panes,
        bool isListAvailable,
        bool isVisibleInList,
        bool hasSearchQuery)
    {
        if (!isListAvailable)
            return PostSaveAction.AnnounceOnly;

        // Non-compact triple-pane layouts open the record in the record pane; every other layout
        // highlights it in the list.
        if (isVisibleInList)
            return !isCompact && panes == ContentPaneCount.Triple
                ? PostSaveAction.OpenInRecordPane
                : PostSaveAction.HighlightInList;

        // An active search may be hiding the record, so it is cleared before revealing.
        if (hasSearchQuery)
            return !isCompact && panes == ContentPaneCount.Triple
                ? PostSaveAction.ClearSearchThenOpen
                : PostSaveAction.ClearSearchThenHighlight;

        // Neither visible nor hidden by a search, so the save is only announced.
        return PostSaveAction.AnnounceOnly;
    }

    public static PostSaveAction Resolve(
        bool isListAvailable,
        bool isVisibleInList,
        bool hasSearchQuery,
        bool opensInSidePanel)
    {
        if (!isListAvailable)
            return PostSaveAction.AnnounceOnly;

        if (isVisibleInList)
            return opensInSidePanel
                ? PostSaveAction.OpenInRecordPane
                : PostSaveAction.HighlightInList;

        if (hasSearchQuery)
            return opensInSidePanel
                ? PostSaveAction.ClearSearchThenOpen
                : PostSaveAction.ClearSearchThenHighlight;

        return PostSaveAction.AnnounceOnly;
    }
}
