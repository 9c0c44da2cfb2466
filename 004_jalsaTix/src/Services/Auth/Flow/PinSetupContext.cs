namespace jalsaTix.Services.Auth.Flow;

/// <summary>
/// Причина, по которой сейчас нужно установить или сменить PIN.
/// </summary>
public enum PinSetupContext
{
    /// <summary>Обычный первый вход.</summary>
    FirstRun,
    /// <summary>После restore PIN обязателен до выбора способа входа.</summary>
    AfterRestore,
    /// <summary>После первого создания мастер-пароля.</summary>
    AfterMasterPassword,
    /// <summary>Старый или повреждённый профиль — PIN обязателен.</summary>
    LegacyMissingPin,
    /// <summary>Смена PIN из настроек.</summary>
    Settings,
}
