/*
 * Presents an observable collection plus one extra item pinned after its last element as a
 * read-only list for binding. Source item i keeps index i in the view, and the extra item sits at
 * index source.Count, so Count is one more than the source's. The view subscribes to the source in
 * its constructor and re-raises each change with itself as sender until Detach or Dispose
 * unsubscribes it.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Вид <see cref="ObservableCollection{TItem}"/>, к элементам которой приписывается один
/// постоянный псевдоэлемент, всегда занимающий последний индекс. Реализует <see cref="IList"/>
/// (индексатор, <c>Count</c>), как нужно <c>BindableLayout.ItemsSource</c>.
///
/// События изменения исходной коллекции пробрасываются от имени этого вида до вызова
/// <see cref="Detach"/>. Вид только для чтения: источник меняется через саму коллекцию.
/// </summary>
public sealed class TrailingItemCollection<TItem> : IList, INotifyCollectionChanged, IDisposable
{
    private readonly ObservableCollection<TItem> _source;
    private bool _detached;

    public TrailingItemCollection(ObservableCollection<TItem> source, object trailingItem)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        TrailingItem = trailingItem ?? throw new ArgumentNullException(nameof(trailingItem));
        // From here the source holds a reference to this view, which lasts until Detach runs.
        _source.CollectionChanged += OnSourceCollectionChanged;
    }

    /// <summary>Постоянный псевдоэлемент последнего индекса этого вида.</summary>
    public object TrailingItem { get; }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>
    /// Event args pass through unchanged. Their indices are valid for the view because source
    /// positions equal view positions, and the trailing item shifts with the count without an event
    /// of its own.
    /// </summary>
    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        CollectionChanged?.Invoke(this, e);

    /// <summary>
    /// Отписывает вид от событий источника. Повторный вызов ничего не делает.
    /// </summary>
    public void Detach()
    {
        if (_detached)
            return;
        _detached = true;
        _source.CollectionChanged -= OnSourceCollectionChanged;
    }

    void IDisposable.Dispose() => Detach();

    // ---- IList ---------------------------------------------------------------

    public int Count => _source.Count + 1;
    public bool IsFixedSize => false;
    public bool IsReadOnly => true;
    public bool IsSynchronized => false;
    public object SyncRoot => this;

    public object? this[int index]
    {
        get
        {
            if (index < 0 || index >= Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            // With three source items Count is 4: indexes 0 to 2 read the source, index 3 returns
            // TrailingItem, and 4 or -1 throws.
            return index == _source.Count ? TrailingItem : _source[index];
        }
        set => throw new NotSupportedException($"{nameof(TrailingItemCollection<TItem>)} доступна только для чтения — источник меняется через исходную {nameof(ObservableCollection<TItem>)}.");
    }

    public bool Contains(object? value) =>
        object.Equals(value, TrailingItem) || (value is TItem t && _source.Contains(t));

    public int IndexOf(object? value)
    {
        // The trailing item is checked first, so a source item equal to it is reported at
        // source.Count; Contains likewise answers true for it.
        if (object.Equals(value, TrailingItem))
            return _source.Count;
        return value is TItem t ? _source.IndexOf(t) : -1;
    }

    public void CopyTo(Array array, int index)
    {
        if (array is null)
            throw new ArgumentNullException(nameof(array));
        // Enumerating the view writes the trailing item last, so the array needs Count free slots
        // starting at index.
        foreach (var item in this)
        {
            array.SetValue(item, index);
            index++;
        }
    }

    public IEnumerator GetEnumerator()
    {
        foreach (var item in _source)
            yield return item!;
        yield return TrailingItem;
    }

    /// <summary>
    /// The mutating members are explicit and always throw, matching IsReadOnly.
    /// </summary>
    int IList.Add(object? value) => throw new NotSupportedException();
    void IList.Clear() => throw new NotSupportedException();
    void IList.Insert(int index, object? value) => throw new NotSupportedException();
    void IList.Remove(object? value) => throw new NotSupportedException();
    void IList.RemoveAt(int index) => throw new NotSupportedException();
}
