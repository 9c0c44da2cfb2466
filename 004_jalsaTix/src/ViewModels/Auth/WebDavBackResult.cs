namespace jalsaTix.ViewModels.Auth;

/// <summary>
/// What a back key press did on the WebDAV connection screen.
/// </summary>
public enum WebDavBackResult
{
    /// <summary>Клавиша ни на что не повлияла — на экране другой этап или окно уже закрыто.</summary>
    Ignored,
    /// <summary>Этап внутри подключения свернули на предыдущий.</summary>
    SteppedBack,
    /// <summary>Самый первый этап — на нём от клавиши уходят из подключения.</summary>
    LeavePage,
}
