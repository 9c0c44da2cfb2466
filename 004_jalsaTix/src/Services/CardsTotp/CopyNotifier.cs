using CommunityToolkit.Maui.Alerts;
using jalsaTix.Services.Forms;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Единый способ отдать пользователю короткое сообщение о копировании или скане.
///
/// Если зарегистрирован тостер, сообщение показывается через него и дополнительно озвучивается;
/// пока тостера нет, вызовы <see cref="Show"/> падают на системный тост, чтобы ни одно
/// короткое сообщение не терялось. Тостер подключается через <see cref="Register"/>/<see cref="Unregister"/>.
/// </summary>
public static class CopyNotifier
{
    /// <summary>
    /// One host at a time; Register replaces any earlier host.
    /// </summary>
    private static IToastHost? s_host;

    /// <summary>Регистрирует тостер.</summary>
    public static void Register(IToastHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        s_host = host;
    }

    /// <summary>Удаляет хост, если зарегистрирован именно этот экземпляр.</summary>
    public static void Unregister(IToastHost host)
    {
        // Only the registered instance can clear itself, so a stale host unregistering late does
        // not drop a newer one.
        if (ReferenceEquals(s_host, host))
        {
            s_host = null;
        }
    }

    /// <summary>Выводит короткое сообщение на экран.</summary>
    public static void Show(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (s_host is not null)
        {
            s_host.ShowToast(text);
            // The host path also announces the text; the system toast path does not.
            FormAnnouncer.Announce(text);
            return;
        }

        // Fire-and-forget: Show returns before the toast is displayed, and failures of the toast
        // task are not observed.
        _ = ShowNativeToastAsync(text);
    }

    private static async Task ShowNativeToastAsync(string text)
    {
        var toast = Toast.Make(text, CommunityToolkit.Maui.Core.ToastDuration.Short, 14);
        await toast.Show();
    }
}
