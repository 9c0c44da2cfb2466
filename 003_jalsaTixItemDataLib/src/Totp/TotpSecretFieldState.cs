namespace jalsaTix.ItemDataLib.Totp;

/// <summary>
/// Поле секрета в форме правки TOTP. Сохранённый ключ не показывается: поле пустое под маской
/// (Masked), пока владелец не откроет ключ (Revealed). Любой ввод начинает новый ключ (Editing);
/// введённое скрыто как пароль, если ввод начат под маской, и видно, если ключ был открыт.
/// </summary>
public sealed class TotpSecretFieldState
{
    private string _stored;
    private string _entered = string.Empty;

    public TotpSecretFieldState(string storedSecret) => _stored = storedSecret ?? string.Empty;

    public SecretFieldMode Mode { get; private set; } = SecretFieldMode.Masked;

    /// <summary>In Editing: whether the typed key is shown as a password.</summary>
    public bool UsesPasswordMasking { get; private set; } = true;

    /// <summary>The text the entry shows: nothing under the mask, the stored key when revealed.</summary>
    public string EntryText => Mode switch
    {
        SecretFieldMode.Masked => string.Empty,
        SecretFieldMode.Revealed => _stored,
        _ => _entered,
    };

    /// <summary>The key the form checks and saves: the typed one once typing began, else the stored one.</summary>
    public string EffectiveSecret => Mode == SecretFieldMode.Editing ? _entered : _stored;

    public bool IsChanged => Mode == SecretFieldMode.Editing;

    public void OnTextChanged(string text)
    {
        text ??= string.Empty;
        // The entry echoing the text this state gave it is no edit.
        if (string.Equals(text, EntryText, StringComparison.Ordinal))
            return;
        if (Mode != SecretFieldMode.Editing)
        {
            UsesPasswordMasking = Mode == SecretFieldMode.Masked;
            Mode = SecretFieldMode.Editing;
        }
        _entered = text;
    }

    /// <summary>Opens the stored key; the caller has confirmed access first.</summary>
    public void Reveal()
    {
        if (Mode == SecretFieldMode.Masked)
            Mode = SecretFieldMode.Revealed;
    }

    /// <summary>Shows the typed key in plain text.</summary>
    public void ShowEntered()
    {
        if (Mode == SecretFieldMode.Editing)
            UsesPasswordMasking = false;
    }

    /// <summary>Puts the mask back: over the stored key, or password dots over the typed one.</summary>
    public void Hide()
    {
        if (Mode == SecretFieldMode.Revealed)
            Mode = SecretFieldMode.Masked;
        else if (Mode == SecretFieldMode.Editing)
            UsesPasswordMasking = true;
    }

    /// <summary>Forgets both keys (leaving the form, locking) and returns to the mask.</summary>
    public void Clear()
    {
        _stored = string.Empty;
        _entered = string.Empty;
        Mode = SecretFieldMode.Masked;
        UsesPasswordMasking = true;
    }
}
