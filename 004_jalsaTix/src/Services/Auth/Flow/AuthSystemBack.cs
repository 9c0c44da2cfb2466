namespace jalsaTix.Services.Auth.Flow;

public static class AuthSystemBack
{
    /// <summary>
    /// Handles the system Back key on root setup screens; always returns true.
    /// </summary>
    public static bool OnBackOnRootSetupScreen(AuthFlowContext context) => true;
}
