/*
 * A read-only IList view over an ObservableCollection that splices one extra detail object
 * directly after the first source item whose key matches AnchorKey. The constructor subscribes to
 * the source, and each source Add, Remove or Replace is re-raised as this view's own
 * CollectionChanged event with indices shifted past the detail slot. Any other action, or an event
 * without usable indices, becomes a Reset. _detailIndex is the only state linking view and source
 * positions. ShowAfter, ReplaceDetail and Hide drive the detail. Detach stops tracking the source.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace jalsaTix.ItemDataLib.Layout;

// Хост ровно один или ноль раз: сама якорная строка остаётся в коллекции.
public sealed class InlineDetailCollection<TItem> : IList, INotifyCollectionChanged, IDisposable
    where TItem : class
{
    private readonly ObservableCollection<TItem> _source;
    /// <summary>
    /// Keys are compared ordinally, and the first source item whose key matches the anchor is used.
    /// </summary>
    private readonly Func<TItem, string> _keyOf;
    private bool _detached;
    /// <summary>
    /// −1 means the detail is not in the view; otherwise it always equals the anchor's source index
    /// + 1.
    /// </summary>
    private int _detailIndex = -1;

    public InlineDetailCollection(ObservableCollection<TItem> source, Func<TItem, string> keyOf)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _keyOf = keyOf ?? throw new ArgumentNullException(nameof(keyOf));
        _source.CollectionChanged += OnSourceCollectionChanged;
    }

    /// <summary>
    /// Detail can stay set while not inserted, for example when the anchor key is not in the source
    /// yet; later source Adds and Replaces retry the insertion.
    /// </summary>
    public object? Detail { get; private set; }

    public string? AnchorKey { get; private set; }

    public bool IsDetailInserted => _detailIndex >= 0;

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>
    /// Same anchor with the detail already shown is an in-place Replace event, and nothing is
    /// raised for the same reference. Any other case removes the old detail, then inserts the new
    /// one after the anchor if the anchor is present.
    /// </summary>
    public void ShowAfter(string anchorKey, object detail)
    {
        ArgumentNullException.ThrowIfNull(anchorKey);
        ArgumentNullException.ThrowIfNull(detail);

        if (string.Equals(AnchorKey, anchorKey, StringComparison.Ordinal) && _detailIndex >= 0)
        {
            if (!ReferenceEquals(Detail, detail))
            {
                var previous = Detail;
                Detail = detail;
                Raise(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Replace,
                    detail,
                    previous,
                    _detailIndex));
            }

            return;
        }

        // Removal must run before Detail is overwritten, because the Remove event carries the
        // current Detail object.
        RemoveInsertedDetail();
        AnchorKey = anchorKey;
        Detail = detail;
        TryInsertDetail();
    }

    /// <summary>
    /// Without an anchor there is nothing to replace, so the new detail is dropped rather than
    /// stored.
    /// </summary>
    public void ReplaceDetail(object detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        if (AnchorKey is null)
        {
            return;
        }

        ShowAfter(AnchorKey, detail);
    }

    public void Hide()
    {
        // Removal runs before the fields are cleared so the Remove event still carries the detail
        // being hidden.
        RemoveInsertedDetail();
        AnchorKey = null;
        Detail = null;
    }

    /// <summary>
    /// Detail and anchor are left as they are; after this the view keeps answering from the source
    /// but no longer re-raises its changes.
    /// </summary>
    public void Detach()
    {
        if (_detached)
        {
            return;
        }

        _detached = true;
        _source.CollectionChanged -= OnSourceCollectionChanged;
    }

    void IDisposable.Dispose() => Detach();

    /// <summary>
    /// The index is reset before raising so handlers that read Count or the indexer already see the
    /// view without the detail.
    /// </summary>
    private void RemoveInsertedDetail()
    {
        if (_detailIndex < 0)
        {
            return;
        }

        var removedIndex = _detailIndex;
        _detailIndex = -1;
        Raise(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Remove,
            Detail!,
            removedIndex));
    }

    /// <summary>
    /// Example: source [A, B, C] with anchor B at 1 puts the detail at 2, so the view reads [A, B,
    /// D, C].
    /// </summary>
    private void TryInsertDetail()
    {
        if (_detailIndex >= 0 || Detail is null || AnchorKey is null)
        {
            return;
        }

        var anchorIndex = FindAnchorSourceIndex();
        if (anchorIndex < 0)
        {
            return;
        }

        _detailIndex = anchorIndex + 1;
        Raise(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Add,
            Detail,
            _detailIndex));
    }

    /// <summary>
    /// A linear scan that calls _keyOf once per item until the first ordinal match.
    /// </summary>
    private int FindAnchorSourceIndex()
    {
        for (var i = 0; i < _source.Count; i++)
        {
            if (string.Equals(
                _keyOf(_source[i]),
                AnchorKey,
                StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            // An Add or Remove whose starting index is −1 fails its guard and falls through to the
            // Reset path below.
            case NotifyCollectionChangedAction.Add when e.NewItems is { } added &&
                                                      e.NewStartingIndex >= 0:
                OnSourceAdded(e.NewStartingIndex, added);
                return;
            case NotifyCollectionChangedAction.Remove when e.OldItems is { } removed &&
                                                           e.OldStartingIndex >= 0:
                OnSourceRemoved(e.OldStartingIndex, removed);
                return;
            case NotifyCollectionChangedAction.Replace when e.NewItems is { } replacement &&
                                                            e.OldItems is { } oldItems &&
                                                            e.NewStartingIndex >= 0:
                OnSourceReplaced(e.NewStartingIndex, replacement, oldItems);
                return;
        }

        // Reset path: the detail position is recomputed from scratch against the source, then a
        // single Reset is raised.
        _detailIndex = -1;
        var detailAnchorIndex = Detail is null ? -1 : FindAnchorSourceIndex();
        _detailIndex = detailAnchorIndex >= 0 ? detailAnchorIndex + 1 : -1;
        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Items added before or at the anchor push the detail down by their count; items added after
    /// it appear one slot later in the view. Example: detail at 2 (anchor 1); adding two items at 1
    /// moves the detail to 4, while adding at 2 is raised at 3.
    /// </summary>
    private void OnSourceAdded(int sourceIndex, IList added)
    {
        if (_detailIndex < 0)
        {
            Raise(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Add,
                added,
                sourceIndex));
            // The new items may include the anchor, so insertion is retried after they are
            // announced.
            TryInsertDetail();
            return;
        }

        var anchorIndex = _detailIndex - 1;
        if (sourceIndex <= anchorIndex)
        {
            _detailIndex += added.Count;
            Raise(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Add,
                added,
                sourceIndex));
            return;
        }

        Raise(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Add,
            added,
            sourceIndex + 1));
    }

    /// <summary>
    /// Example with the detail at 3 (anchor 2): removing two items at 0 ends at 1 &lt; 2, so the
    /// detail moves to 1; removing at 3 is raised at view index 4.
    /// </summary>
    private void OnSourceRemoved(int sourceIndex, IList removed)
    {
        if (_detailIndex < 0)
        {
            Raise(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Remove,
                removed,
                sourceIndex));
            return;
        }

        var anchorIndex = _detailIndex - 1;
        var removeEnd = sourceIndex + removed.Count - 1;

        // When the anchor itself is removed, the detail leaves first so the source index is valid
        // for the removal event. Then another item with the same key, if any, gets the detail.
        if (sourceIndex <= anchorIndex && anchorIndex <= removeEnd)
        {
            RemoveInsertedDetail();
            Raise(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Remove,
                removed,
                sourceIndex));
            TryInsertDetail();
            return;
        }

        if (removeEnd < anchorIndex)
        {
            _detailIndex -= removed.Count;
            Raise(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Remove,
                removed,
                sourceIndex));
            return;
        }

        Raise(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Remove,
            removed,
            sourceIndex + 1));
    }

    /// <summary>
    /// The replaced range is measured with oldItems.Count, and the view index is shifted the same
    /// way as for removals.
    /// </summary>
    private void OnSourceReplaced(int sourceIndex, IList newItems, IList oldItems)
    {
        if (_detailIndex < 0)
        {
            Raise(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Replace,
                newItems,
                oldItems,
                sourceIndex));
            TryInsertDetail();
            return;
        }

        var anchorIndex = _detailIndex - 1;
        var replaceEnd = sourceIndex + oldItems.Count - 1;

        // Replacing the anchor re-places the detail after whichever item now matches the key,
        // which may be the replacement itself.
        if (sourceIndex <= anchorIndex && anchorIndex <= replaceEnd)
        {
            RemoveInsertedDetail();
            Raise(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Replace,
                newItems,
                oldItems,
                sourceIndex));
            TryInsertDetail();
            return;
        }

        // A range wholly before the anchor keeps its index; a range after it sits one slot further
        // in the view.
        var targetIndex = replaceEnd < anchorIndex ? sourceIndex : sourceIndex + 1;
        Raise(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Replace,
            newItems,
            oldItems,
            targetIndex));
    }

    private void Raise(NotifyCollectionChangedEventArgs e)
    {
        CollectionChanged?.Invoke(this, e);
    }

    /// <summary>
    /// The view is one longer than the source only while the detail is inserted.
    /// </summary>
    public int Count => _source.Count + (_detailIndex >= 0 ? 1 : 0);

    public bool IsFixedSize => false;

    public bool IsReadOnly => true;

    public bool IsSynchronized => false;

    public object SyncRoot => this;

    /// <summary>
    /// Example view [A, B, D, C] with the detail at 2: index 1 → source[1] = B, index 2 → D, index
    /// 3 → source[2] = C.
    /// </summary>
    public object? this[int index]
    {
        get
        {
            if (index < 0 || index >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            if (_detailIndex < 0 || index < _detailIndex)
            {
                return _source[index];
            }

            if (index == _detailIndex)
            {
                return Detail;
            }

            return _source[index - 1];
        }
        // All changes must go through the source collection, so writes through the indexer throw.
        set => throw new NotSupportedException(
            "InlineDetailCollection доступна только для чтения — источник меняется через исходную ObservableCollection.");
    }

    public bool Contains(object? value) => IndexOf(value) >= 0;

    /// <summary>
    /// The detail is matched only by reference. Source items are found with the source's IndexOf
    /// and then shifted past the detail slot.
    /// </summary>
    public int IndexOf(object? value)
    {
        if (value is null)
        {
            return -1;
        }

        if (_detailIndex >= 0 && ReferenceEquals(value, Detail))
        {
            return _detailIndex;
        }

        if (value is not TItem item)
        {
            return -1;
        }

        var sourceIndex = _source.IndexOf(item);
        if (sourceIndex < 0)
        {
            return -1;
        }

        return _detailIndex < 0 || sourceIndex < _detailIndex
            ? sourceIndex
            : sourceIndex + 1;
    }

    /// <summary>
    /// Copies in view order, so the detail is included; Array.SetValue throws if the array runs
    /// out.
    /// </summary>
    public void CopyTo(Array array, int index)
    {
        ArgumentNullException.ThrowIfNull(array);
        foreach (var item in this)
        {
            array.SetValue(item, index);
            index++;
        }
    }

    /// <summary>
    /// Count is re-read on each step, so the enumerator follows the live view rather than a
    /// snapshot.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
        for (var i = 0; i < Count; i++)
        {
            yield return this[i]!;
        }
    }

    /// <summary>
    /// Mutation through the IList interface is never allowed; change the source instead.
    /// </summary>
    int IList.Add(object? value) => throw new NotSupportedException();

    void IList.Clear() => throw new NotSupportedException();

    void IList.Insert(int index, object? value) => throw new NotSupportedException();

    void IList.Remove(object? value) => throw new NotSupportedException();

    void IList.RemoveAt(int index) => throw new NotSupportedException();
}
