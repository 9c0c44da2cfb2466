using Microsoft.Maui.Controls;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Реестр страниц с собственной PIN-клавиатурой. Текущей считается
/// последняя зарегистрированная цель; повторная регистрация переносит
/// её в конец списка.
/// </summary>
public static class PinKeyboardTargets
{
    /// <summary>
    /// The list is static and not locked, so every call is expected to come from one thread.
    /// </summary>
    private static readonly List<IPinKeyboardTarget> Targets = new();

    public static IPinKeyboardTarget Current => Targets.Count > 0 ? Targets[^1] : null;

    public static void Register(IPinKeyboardTarget target)
    {
        // Removing first stops duplicates and moves a re-registered target to the end, where
        // Current reads it.
        Targets.Remove(target);
        Targets.Add(target);
    }

    public static void Unregister(IPinKeyboardTarget target)
    {
        Targets.Remove(target);
    }

    /// <summary>
    /// Возвращает последнюю регистрацию, которой владеет указанная страница,
    /// или null, если такой нет.
    /// </summary>
    public static IPinKeyboardTarget Find(Page activePage)
    {
        if (activePage == null)
            return null;

        // Searching from the end finds the latest registration owned by the page, which matches
        // Current's last-wins rule.
        for (var i = Targets.Count - 1; i >= 0; i--)
        {
            // Matches by reference, so only the exact page instance counts.
            if (ReferenceEquals(Targets[i].OwnerPage, activePage))
                return Targets[i];
        }

        return null;
    }
}
