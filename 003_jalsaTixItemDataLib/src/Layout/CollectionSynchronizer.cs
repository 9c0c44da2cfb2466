using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;

namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Synchronizes an existing <see cref="ObservableCollection{T}"/> with a
/// canonical read-model source by stable identity, preserving target object
/// identity whenever consecutive ordered slots have the same key.
/// </summary>
public static class CollectionSynchronizer
{
    /// <summary>
    /// Applies the synchronization algorithm.
    ///
    /// After synchronization, the target collection holds the source's keys
    /// in the source's order. Equal-key slots keep the target object unless
    /// it is not equivalent to the source entry, in which case the source
    /// entry replaces it.
    ///
    /// Error cases:
    /// - <paramref name="target"/> is <c>null</c> — <see cref="ArgumentNullException"/>.
    /// - <paramref name="source"/> is <c>null</c> — <see cref="ArgumentNullException"/>.
    /// - <paramref name="keySelector"/> is <c>null</c> — <see cref="ArgumentNullException"/>.
    ///
    /// Use case: updating a collection without clearing it and rebuilding.
    /// This approach preserves existing objects by identity when consecutive ordered slots have
    /// the same key, avoiding unnecessary
    /// removal/addition cycles in the UI collection and ensuring the UI receives
    /// proper CollectionChanged for each granular change.
    /// </summary>
    /// <param name="target">The collection to update.</param>
    /// <param name="source">The desired state of the collection.</param>
    /// <param name="keySelector">
    /// Returns the existing stable, preferably opaque unique key of an entry.
    /// Entries with a null or empty key are removed from the target.
    /// </param>
    /// <param name="areEquivalent">
    /// Optional equivalence function to distinguish visible changes with the same
    /// identity key. When it is omitted, only the same object reference counts
    /// as equivalent.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="target"/>, <paramref name="source"/>, or
    /// <paramref name="keySelector"/> is null.
    /// </exception>
    public static void Synchronize<T>(
        ObservableCollection<T> target,
        IReadOnlyList<T> source,
        Func<T, string> keySelector,
        Func<T, T, bool>? areEquivalent = null)
    {
        // Error handling layer
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(keySelector);

        // Idempotence check — matching empty collections raise no CollectionChanged.
        if (target.Count == 0 && source.Count == 0) return;

        // Case 1: target is not empty, source is empty
        // Clear the entire target collection.
        if (source.Count == 0)
        {
            // Removing from the end avoids index shifts; each removal raises its own change event
            // instead of one Reset.
            for (var i = target.Count - 1; i >= 0; i--)
            {
                target.RemoveAt(i);
            }
            return;
        }

        // Case 2: target is empty, source is not empty
        // Copy all source items to the empty target.
        if (target.Count == 0)
        {
            for (var i = 0; i < source.Count; i++)
            {
                // Source entries are added as is, including null-key ones that the full sync path
                // would drop.
                target.Add(source[i]);
            }
            return;
        }

        // Case 3: both target and source have entries — sync required.

        // Build a hash set of all key values in source for O(1) lookup.
        // Null keys are excluded — allowed but won't be matched.
        var sourceKeys = new HashSet<string>();
        for (var i = 0; i < source.Count; i++)
        {
            var key = keySelector(source[i]);
            // Null or empty keys never enter the set, so the removal pass below drops every target
            // entry with such a key.
            if (!string.IsNullOrEmpty(key)) sourceKeys.Add(key);
        }

        // Remove target entries whose key is empty or no longer in the source.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            var key = keySelector(target[i]);
            if (string.IsNullOrEmpty(key) || !sourceKeys.Contains(key))
            {
                target.RemoveAt(i);
            }
        }

        // Insert new source entries and align ordered prefixes.
        for (var i = 0; i < source.Count; i++)
        {
            var incoming = source[i];
            var incomingKey = keySelector(incoming);
            if (i < target.Count)
            {
                // Ordinal comparison matches the HashSet's default string equality, so the keys
                // found equal here agree with the removal pass.
                if (string.Equals(keySelector(target[i]), incomingKey, StringComparison.Ordinal))
                {
                    // Without an equivalence function any different instance is replaced, even
                    // when visibly equal.
                    if (areEquivalent is null ? !ReferenceEquals(target[i], incoming) : !areEquivalent(target[i], incoming))
                    {
                        target[i] = incoming;
                    }
                }
                else
                {
                    var remainderIndex = -1;
                    // Only positions after i are searched; earlier slots are already aligned with
                    // source.
                    for (var j = i + 1; j < target.Count; j++)
                    {
                        if (string.Equals(keySelector(target[j]), incomingKey, StringComparison.Ordinal))
                        {
                            remainderIndex = j;
                            break;
                        }
                    }

                    if (remainderIndex >= 0)
                    {
                        // Move keeps the existing object and raises a Move event instead of a
                        // remove and insert.
                        target.Move(remainderIndex, i);
                        if (areEquivalent is null ? !ReferenceEquals(target[i], incoming) : !areEquivalent(target[i], incoming))
                        {
                            target[i] = incoming;
                        }
                    }
                    else
                    {
                        // Source entries whose key is not yet in target, or whose key is null or
                        // empty, are inserted here.
                        target.Insert(i, incoming);
                    }
                }
            }
            else
            {
                target.Add(incoming);
            }
        }

        // Truncate any trailing target tail left after prefix alignment.
        while (target.Count > source.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }
}
