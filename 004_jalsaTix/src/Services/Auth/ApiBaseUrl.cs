namespace jalsaTix.Services.Auth;

/// <summary>
/// Единственный источник адреса WebAPI; выбирается флагом сборки.
/// </summary>
public static class ApiBaseUrl
{
    public static string Value =>
#if LOGINPROD
        "https://api.vault.example";
#elif LOGINSTAGING
        "https://staging-api.vault.example";
#else
        "https://dev-api.vault.example";
#endif
}
