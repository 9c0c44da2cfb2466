using jalsaTix.Autofill;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Единый источник брендинга программы: лого по версии сборки,
/// адрес сайта и название программы.
/// </summary>
public static class AppBranding
{
    /// <summary>
    /// File names in Resources/Images. The choice between them depends only on the Family build
    /// flag.
    /// </summary>
    private const string FamilyLogo = "jalsatix_family_logo.png";
    private const string ProLogo = "jalsatix_pro_logo.png";

    public const string SiteUrl = "https://vault.example";

    /// <summary>Имя файла в Resources/Images выбранной версии.</summary>
    public static string LogoImage => AccountFeatures.IsFamilyBuild ? FamilyLogo : ProLogo;

    /// <summary>Название программы по версии.</summary>
    public static string AppName => AutofillInfo.GetAppName();
}
