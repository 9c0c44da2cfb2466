using System;
using System.Collections.Generic;

namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Отслеживание грязности формы.
/// </summary>
public sealed class FormDirtyTracker
{
    /// <summary>
    /// The snapshot is kept by reference, so later changes to that dictionary change the baseline.
    /// </summary>
    readonly IReadOnlyDictionary<string, string> _initial;

    /// <summary>
    /// Эталонный снимок полей формы; без ключа снимка соответствующее поле считается пустым
    /// (и оно сравнивается как пустое).
    /// </summary>
    /// <param name="initial">Ключ — имя поля формы.</param>
    public FormDirtyTracker(IReadOnlyDictionary<string, string> initial) => _initial = initial;

    public bool IsDirty(IReadOnlyDictionary<string, string> current) => ChangedKeys(current).Count > 0;

    /// <summary>
    /// Ключи всех полей <paramref name="current"/>, чьё текущее значение не совпадает с эталонным; поля,
    /// присутствующие только в <see cref="_initial"/>, считаются неизменёнными.
    /// </summary>
    public IReadOnlyList<string> ChangedKeys(IReadOnlyDictionary<string, string> current)
    {
        List<string> changed = [];
        foreach (KeyValuePair<string, string> pair in current)
        {
            // Без ключа рассматривается пустое, `string.Empty`, то же что отсутствующая запись в `_initial`.
            string baselineValue = _initial.TryGetValue(pair.Key, out string? b) ? b : string.Empty;
            // The comparison is ordinal and case-sensitive, so "abc" against "ABC" counts as
            // changed. A key with no snapshot entry counts as changed only when its value is not
            // empty.
            if (!string.Equals(baselineValue, pair.Value, StringComparison.Ordinal)) changed.Add(pair.Key);
        }

        return changed;
    }
}
