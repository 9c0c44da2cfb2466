namespace jalsaTix.ItemDataLib.Security;

/// <summary>
/// Чистое решение шкалы силы мастер-пароля.
/// </summary>
public static class MasterPasswordScale
{
    /// <summary>
    /// The strength bar has four segments.
    /// </summary>
    public const int SegmentCount = 4;

    public static MasterPasswordScaleLevel FromEvaluation(PasswordEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);

        // Zero length maps to Empty before the strength switch, so an empty password never shows
        // as Weak.
        if (evaluation.Length == 0)
        {
            return MasterPasswordScaleLevel.Empty;
        }

        // Strong splits on length: 20 or more runes gives Excellent, fewer gives Strong.
        return evaluation.Strength switch
        {
            PasswordStrengthLevel.Weak => MasterPasswordScaleLevel.Weak,
            PasswordStrengthLevel.Medium => MasterPasswordScaleLevel.Medium,
            _ => evaluation.Length >= PasswordStrengthEvaluator.ExcellentLength
                ? MasterPasswordScaleLevel.Excellent
                : MasterPasswordScaleLevel.Strong,
        };
    }
}
