/*
 * Holds a form's generator settings and current password and tracks where the password came from.
 * Changing length or character sets regenerates the password only while it is empty or was
 * generated in the form, so saved or typed passwords survive setting changes; Generate overwrites
 * unconditionally.
 */
namespace jalsaTix.ItemDataLib.Forms;

public sealed class PasswordGeneratorState
{
    public const int MinLength = 4;

    public const int MaxLength = 64;

    public const int DefaultLength = 16;

    private readonly IPasswordGenerator _generator;

    public PasswordGeneratorState(IPasswordGenerator generator, string initialPassword, bool isSavedPassword)
    {
        _generator = generator;
        Length = DefaultLength;
        Sets = PasswordCharSets.All;
        Password = initialPassword ?? string.Empty;
        // A null or empty initial password starts as None, so the first setting change fills it
        // in.
        Origin = string.IsNullOrEmpty(Password) ? PasswordOrigin.None :
                 isSavedPassword ? PasswordOrigin.Saved : PasswordOrigin.TypedByUser;
    }

    public int Length { get; private set; }

    public PasswordCharSets Sets { get; private set; }

    public PasswordOrigin Origin { get; private set; }

    public string Password { get; private set; }

    public bool SetLength(int length)
    {
        // Out-of-range lengths clamp, so 100 becomes 64 and 2 becomes 4; returns false when the
        // clamped length is unchanged, otherwise whether the password was replaced.
        int clamped = Math.Clamp(length, MinLength, MaxLength);
        if (clamped == Length) return false;
        Length = clamped;
        return ReplaceIfAllowed();
    }

    public bool TrySetSetEnabled(PasswordCharSets set, bool enabled, out bool passwordReplaced)
    {
        PasswordCharSets next = enabled ? Sets | set : Sets & ~set;
        // Disabling the last enabled set is refused and leaves Sets untouched.
        if (!enabled && next == PasswordCharSets.None)
        {
            passwordReplaced = false;
            return false;
        }
        Sets = next;
        passwordReplaced = ReplaceIfAllowed();
        return true;
    }

    public void Generate()
    {
        Password = _generator.Generate(Length, Sets);
        Origin = PasswordOrigin.GeneratedInForm;
    }

    public void OnPasswordTextChanged(string text)
    {
        // Receiving the same text back, such as the field echoing a generated password, keeps
        // Origin instead of marking it typed and stopping automatic regeneration.
        if (text == Password) return;
        Password = text ?? string.Empty;
        Origin = string.IsNullOrEmpty(Password) ? PasswordOrigin.None : PasswordOrigin.TypedByUser;
    }

    private bool ReplaceIfAllowed()
    {
        if (Origin != PasswordOrigin.None && Origin != PasswordOrigin.GeneratedInForm)
            return false;
        Password = _generator.Generate(Length, Sets);
        Origin = PasswordOrigin.GeneratedInForm;
        return true;
    }
}
