using System;

namespace jalsaTix.Services.Forms;

/// <summary>
/// Carries a change to the active stack.
/// </summary>
public sealed class FormSessionChangedEventArgs(
    FormSessionChangeKind kind,
    FormSession session) : EventArgs
{
    /// <summary>
    /// Which change happened to the stack; read together with Session.
    /// </summary>
    public FormSessionChangeKind Kind { get; } = kind;

    /// <summary>
    /// The form session the change applies to.
    /// </summary>
    public FormSession Session { get; } = session;
}
