using System.Net;
using jalsaTix.Services.Auth;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.ViewModels;
using Xunit;

namespace App.Account.Tests;

/// <summary>
/// Jobs 12, 13, 15, 16, 18 (jobs.md B): sign-in through VK ID and Google, link offers and
/// suggestions, account merge and re-authentication. The browser step is the host's (it only
/// prints the address): the test requests the authorize address the app built from the stand-in
/// and hands the redirect it answers to the app's callback handler, as the deep link would.
/// </summary>
[Collection("app")]
public class ProviderJobTests(AppFixture app) : IAsyncLifetime
{
    private const string Password = "Provider-Pass-123";

    public Task InitializeAsync() => ClearAsync();
    public Task DisposeAsync() => ClearAsync();

    private static async Task ClearAsync()
    {
        await TalvetecSession.ClearAsync();
        VKIDTokenStorage.ClearTokens();
        VKIDUserInfoStorage.ClearCachedUserInfo();
        GoogleTokenStorage.ClearTokens();
        GoogleUserInfoService.ClearCachedUserInfo();
    }

    private static string NewEmail() => $"p{Guid.NewGuid():N}@example.test";

    /// <summary>The provider's authorize page (it signs in at once): the redirect it answers.</summary>
    private static async Task<string> AuthorizeAsync(string url)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(url);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.GetValues("Location").Single();
    }

    /// <summary>
    /// VK ID sign-in as VKIDAuthLauncher and WelcomeAuthViewModel.OnVKAuthCompleted run it, signed
    /// in at VK as <paramref name="email"/>: returns the server login's result.
    /// </summary>
    private static async Task<LoginResult> SignInVkAsync(string email)
    {
        using var vk = new VKIDAuthService(new VKIDAuthConfig());
        var done = new TaskCompletionSource<OAuthTokenResponse>();
        vk.AuthorizationCompleted += (_, t) => done.TrySetResult(t);
        vk.AuthorizationFailed += (_, e) => done.TrySetException(new InvalidOperationException(e));
        var callback = await AuthorizeAsync(vk.BuildAuthorizationUrl() + "&email=" + Uri.EscapeDataString(email));
        Assert.True(vk.IsCallbackUri(callback), callback);
        await vk.HandleCallbackAsync(callback);

        await VKIDTokenStorage.SaveTokensAsync(await done.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await VKIDAuthService.TryUpdateCachedUserDataAsync();
        return await new SubscriptionSyncService().LoginAsync(true);
    }

    private async Task SignUpAsync(string email)
    {
        var vm = new EmailAuthViewModel(EmailAuthStep.Register) { Email = email, NewPassword = Password, IsConsentAccepted = true };
        await vm.SubmitAsync();
        vm.Code = app.Server.Code(email, "registration");
        Assert.NotNull((await vm.SubmitAsync())?.Session);
    }

    [Fact]
    public async Task Job12_VkIdSignIn_OpensAccount_ThenSyncs()
    {
        var email = NewEmail();
        Assert.Equal(LoginStatus.NewUser, (await SignInVkAsync(email)).Status);
        Assert.Equal(email, VKIDUserInfoStorage.GetCachedEmail());
        Assert.Equal("vkid", await AuthState.GetActiveLoginMethodAsync());
        Assert.Equal(SyncStatus.SubscriptionMustBeChecked, await new SubscriptionSyncService().SyncAsync());

        // Signing in again finds the same account.
        VKIDTokenStorage.ClearTokens();
        Assert.Equal(LoginStatus.ExistingUser, (await SignInVkAsync(email)).Status);
    }

    /// <summary>
    /// The browser that the welcome page's VK ID button opened is closed unfinished, and the offer
    /// of the built-in window that follows is not taken: once the wait for the return is over, the
    /// sign-in buttons work again.
    /// </summary>
    [Fact]
    public async Task Job12_VkIdBrowserClosedUnfinished_SignInButtonsWorkAgain()
    {
        var welcome = new WelcomeAuthViewModel();
        welcome.LoginVKCommand.Execute(null);
        Assert.False(welcome.LoginGoogleCommand.CanExecute(null));
        await Task.Delay(TimeSpan.FromSeconds(185));
        Assert.True(welcome.LoginGoogleCommand.CanExecute(null));
    }

    /// <summary>WelcomeAuthViewModel.LoginGoogle / OnGoogleAuthCompleted: PKCE code exchange, profile, server login.</summary>
    [Fact]
    public async Task Job13_GoogleSignIn_Pkce_ThenServerLogin()
    {
        var email = NewEmail();
        var google = new OAuthService(new GoogleAuthConfig().ToOAuthConfig());
        var done = new TaskCompletionSource<OAuthTokenResponse>();
        google.AuthorizationCompleted += (_, t) => done.TrySetResult(t);
        google.AuthorizationFailed += (_, e) => done.TrySetException(new InvalidOperationException(e));
        var callback = await AuthorizeAsync(google.BuildAuthorizationUrl() + "&login_hint=" + Uri.EscapeDataString(email));
        Assert.True(google.IsCallbackUri(callback), callback);

        // A code redeemed without this flow's verifier is refused: PKCE binds the code to the app.
        google.BuildAuthorizationUrl();
        await google.HandleCallbackAsync(callback, "no code", "not started");
        Assert.Contains("Token exchange error", (await Assert.ThrowsAsync<InvalidOperationException>(() => done.Task.WaitAsync(TimeSpan.FromSeconds(5)))).Message);

        done = new TaskCompletionSource<OAuthTokenResponse>();
        callback = await AuthorizeAsync(google.BuildAuthorizationUrl() + "&login_hint=" + Uri.EscapeDataString(email));
        await google.HandleCallbackAsync(callback, "no code", "not started");
        var tokens = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await GoogleTokenStorage.SaveTokensAsync(tokens);
        var profile = await new GoogleUserInfoService().GetUserInfoAsync(tokens.AccessToken);
        Assert.Equal(email, profile?.Email);

        Assert.Equal(LoginStatus.NewUser, (await new SubscriptionSyncService().LoginAsync(true)).Status);
        Assert.Equal(SyncStatus.SubscriptionMustBeChecked, await new SubscriptionSyncService().SyncAsync());
    }

    /// <summary>
    /// A VK ID whose address has an e-mail account: the login stops on a link offer, which
    /// LinkOfferPopup settles by a code mailed to that account; the login then finds it.
    /// </summary>
    [Fact]
    public async Task Job15_LinkOffer_ByMailedCode_LinksVkIdToTheEmailAccount()
    {
        var email = NewEmail();
        await SignUpAsync(email);
        await TalvetecSession.ClearAsync();

        var login = await SignInVkAsync(email);
        Assert.Equal(LoginStatus.LinkOfferPending, login.Status);
        var offer = login.LinkOffer!;
        Assert.NotEqual(email, offer.MaskedEmail);
        var vkToken = (await VKIDTokenStorage.GetAccessTokenAsync())!;

        var api = TalvetecSession.ApiClient;
        Assert.True((await api.SendLinkOfferCodeAsync(offer.OfferId, vkToken)).IsSuccess);
        var linked = await api.VerifyLinkOfferCodeAsync(offer.OfferId, app.Server.Code(email, "account link"), vkToken);
        Assert.Equal("linked", linked.Value?.Result);

        Assert.Equal(LoginStatus.ExistingUser, (await new SubscriptionSyncService().LoginAsync(true)).Status);
        var methods = await api.GetLoginMethodsAsync();
        Assert.Equal(["email", "vkid"], methods.Value!.LoginMethods.Select(m => m.Kind).Order());
    }

    /// <summary>The link suggestion on e-mail sign-in: "not now" (DismissLinkSuggestionAsync) is not asked again.</summary>
    [Fact]
    public async Task Job15_LinkSuggestion_DismissedIsNotOfferedAgain()
    {
        var email = NewEmail();
        await SignUpAsync(email);
        var signIn = new EmailAuthViewModel { Email = email, SignInPassword = Password };
        Assert.NotNull((await signIn.SubmitAsync())?.LinkSuggestion);

        Assert.True((await TalvetecSession.ApiClient.DismissLinkSuggestionAsync()).IsSuccess);
        var again = await new EmailAuthViewModel { Email = email, SignInPassword = Password }.SubmitAsync();
        Assert.NotNull(again?.Session);
        Assert.Null(again.LinkSuggestion);
    }

    /// <summary>
    /// Adding a VK ID that has its own account asks for a merge (LoginMethodsViewModel.AddVkidAsync);
    /// AccountMergeViewModel shows both accounts and confirms; one account then holds both methods.
    /// </summary>
    [Fact]
    public async Task Job16_MergeAccounts()
    {
        var vkEmail = NewEmail();
        Assert.Equal(LoginStatus.NewUser, (await SignInVkAsync(vkEmail)).Status);
        var email = NewEmail();
        await SignUpAsync(email);

        var add = await TalvetecSession.ApiClient.AddVkidAsync((await VKIDTokenStorage.GetAccessTokenAsync())!, "settings");
        Assert.Equal("merge_required", add.Value?.Result);

        var vm = new AccountMergeViewModel(add.Value!.Merge!.MergeFlowId);
        for (var i = 0; i < 100 && vm.OtherAccountEmail is null or ""; i++) await Task.Delay(100);
        Assert.Equal((email[0], vkEmail.Split('@')[0]), (vm.CurrentAccountEmail[0], vm.OtherAccountEmail));
        vm.ConfirmMergeCommand.Execute(null);
        await Task.WhenAny(vm.ResultTask, Task.Delay(TimeSpan.FromSeconds(20)));
        Assert.True(vm.ResultTask.IsCompleted && vm.ResultTask.Result, vm.ErrorMessage);

        Assert.Equal(LoginStatus.ExistingUser, (await new SubscriptionSyncService().LoginAsync(true)).Status);
        var methods = await TalvetecSession.ApiClient.GetLoginMethodsAsync();
        Assert.Equal(["email", "vkid"], methods.Value!.LoginMethods.Select(m => m.Kind).Order());
    }

    /// <summary>ReauthPopup's three ways, as it calls them: password, a mailed code, the account's VK ID.</summary>
    [Fact]
    public async Task Job18_Reauthentication_GivesATokenOnlyForTheRightProof()
    {
        await SignInVkAsync(NewEmail());
        var email = NewEmail();
        await SignUpAsync(email);
        var api = TalvetecSession.ApiClient;

        Assert.Equal("invalid_password", (await api.ReauthAsync("password", "Wrong-Pass-000", null, null)).Error?.Code);
        Assert.False(string.IsNullOrEmpty((await api.ReauthAsync("password", Password, null, null)).Value?.ReauthToken));

        Assert.True((await api.SendReauthCodeAsync()).IsSuccess);
        var byCode = await api.ReauthAsync("email_code", null, app.Server.Code(email, "confirmation"), null);
        Assert.False(string.IsNullOrEmpty(byCode.Value?.ReauthToken), byCode.Error?.Code);

        // A VK ID of another account does not prove this one.
        var vk = await api.ReauthAsync("vkid", null, null, await VKIDTokenStorage.GetAccessTokenAsync());
        Assert.Equal("reauth_vkid_mismatch", vk.Error?.Code);
    }
}
