namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Обязательные поля форм записей и секций. Ключи — те же, что в <see cref="RecordFieldSnapshot"/>
/// и у полей форм (ошибку поля показывает свойство формы с этим ключом).
/// </summary>
public static class RequiredFieldRules
{
    /// <summary>Форма секции: обязательно только имя.</summary>
    public static IReadOnlyList<string> SectionRequiredKeys { get; } = new[] { "sectionName" };

    /// <summary>
    /// Every record needs its name, except a TOTP entry, which is named by its issuer and cannot
    /// work without the secret. A discount card also needs the number its barcode is drawn from.
    /// The order is the form's order, so the first missing key is the first field on screen.
    /// </summary>
    public static IReadOnlyList<string> RequiredKeys(RecordType type) => type switch
    {
        RecordType.Totp => new[] { "issuer", "secret" },
        RecordType.DiscountCard => new[] { "text", "cardNumber" },
        _ => new[] { "text" },
    };

    /// <summary>
    /// A key is missing when the snapshot has no value for it or only white space.
    /// </summary>
    public static FormValidationResult Validate(IReadOnlyList<string> requiredKeys, IReadOnlyDictionary<string, string> values)
    {
        var missing = new List<string>();
        foreach (string key in requiredKeys)
        {
            if (!values.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
                missing.Add(key);
        }
        return new FormValidationResult(missing);
    }
}
