namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Outcome of a form's required-field check: the keys of the required fields left empty, in the
/// order the form shows them.
/// </summary>
public sealed class FormValidationResult
{
    public FormValidationResult(IReadOnlyList<string> missingKeys) => MissingKeys = missingKeys;

    public IReadOnlyList<string> MissingKeys { get; }

    /// <summary>The field to focus first; empty when nothing is missing.</summary>
    public string FirstMissingKey => MissingKeys.Count > 0 ? MissingKeys[0] : string.Empty;
}
