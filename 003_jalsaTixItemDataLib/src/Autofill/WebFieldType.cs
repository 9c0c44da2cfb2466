namespace jalsaTix.ItemDataLib.Autofill;

/// <summary>
/// Kind of a web form field that autofill fills.
/// </summary>
public enum WebFieldType
{
    Username,
    Email,
    Password
}
