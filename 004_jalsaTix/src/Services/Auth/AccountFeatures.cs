namespace jalsaTix.Services.Auth;

/// <summary>
/// Флаги сборки: подписка, семейная версия и доступность входа через Google.
/// </summary>
public static class AccountFeatures
{
#if Subscription
    public static bool IsSubscriptionBuild => true;
#else
    public static bool IsSubscriptionBuild => false;
#endif

#if Family
    public static bool IsFamilyBuild => true;
#else
    public static bool IsFamilyBuild => false;
#endif

    /// <summary>
    /// Вход через Google недоступен в Windows-сборке с подпиской.
    /// </summary>
    public static bool IsGoogleSignInAvailable =>
#if WINDOWS
        !IsSubscriptionBuild;
#else
        true;
#endif
}
