using System;

namespace jalsaTix.ItemDataLib.Vault;

/// <summary>
/// Потокобезопасный держатель DEK разблокированного хранилища. DEK живет только в памяти
/// процесса, снаружи уходят лишь копии; <see cref="Clear"/> зануляет буфер.
/// </summary>
public sealed class UnlockContext
{
    private readonly object _lock = new();
    private byte[] _dek;

    /// <summary>Признак наличия DEK в памяти.</summary>
    public bool IsUnlocked
    {
        get { lock (_lock) { return _dek != null; } }
    }

    /// <summary>Копирует переданный DEK длиной 32 байта и заменяет ранее удерживаемый ключ.</summary>
    public void SetDek(byte[] dek)
    {
        ArgumentNullException.ThrowIfNull(dek);
        if (dek.Length != 32) throw new ArgumentException("DEK должен быть массивом из 32 байт.", nameof(dek));

        // The copy is made before taking the lock, so a caller who later clears or reuses its own
        // array cannot change the key held here.
        byte[] copy = new byte[dek.Length];
        Buffer.BlockCopy(dek, 0, copy, 0, dek.Length);
        lock (_lock)
        {
            // The previous key is zeroed before the reference is replaced, so a replaced key never
            // stays readable in memory.
            ClearLocked();
            _dek = copy;
        }
    }

    /// <summary>Возвращает копию DEK либо <c>null</c>, если контекст заблокирован.</summary>
    public byte[] GetDekCopy()
    {
        lock (_lock)
        {
            if (_dek == null) return null;

            // Callers get a fresh array each time. Zeroing or changing it does not affect the held
            // key, and a later Clear does not wipe copies already handed out.
            byte[] copy = new byte[_dek.Length];
            Buffer.BlockCopy(_dek, 0, copy, 0, _dek.Length);
            return copy;
        }
    }

    /// <summary>Зануляет буфер DEK и переводит контекст в заблокированное состояние.</summary>
    public void Clear()
    {
        lock (_lock) ClearLocked();
    }

    private void ClearLocked()
    {
        if (_dek != null)
        {
            // The array is zeroed in place before the reference is dropped, so the key bytes do
            // not linger until garbage collection.
            Array.Clear(_dek, 0, _dek.Length);
            _dek = null;
        }
    }
}
