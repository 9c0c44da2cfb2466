namespace jalsaTix.Services.Auth;

/// <summary>
/// Единственный источник адреса WebAPI; выбирается флагом сборки,
/// переменная окружения JALSATIX_API_BASE_URL его переопределяет.
/// </summary>
public static class ApiBaseUrl
{
    public static string Value => Environment.GetEnvironmentVariable("JALSATIX_API_BASE_URL") ??
#if LOGINPROD
        "https://api.vault.example";
#elif LOGINSTAGING
        "https://staging-api.vault.example";
#else
        "https://dev-api.vault.example";
#endif

    /// <summary>A full OAuth address with its scheme and host taken from JALSATIX_API_BASE_URL when that is set.</summary>
    public static string Rebase(string url) => Environment.GetEnvironmentVariable("JALSATIX_API_BASE_URL") is { } b
        ? new Uri(new Uri(b), new Uri(url).PathAndQuery).ToString() : url;
}
