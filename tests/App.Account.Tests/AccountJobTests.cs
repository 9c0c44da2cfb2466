/*
 * Drives the account view models and services against the test server from AppFixture, with no
 * screens shown. Most tests start by signing up a fresh random address through SignUpAsync, which
 * reads the mailed code back with app.Server.Code by address and purpose. Each test then checks
 * both the view model's state and the shared static TalvetecSession. Because that session is
 * shared, InitializeAsync and DisposeAsync clear it around every test. The "app" collection keeps
 * these tests from running in parallel with the other tests in it.
 */
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.ViewModels;
using Xunit;

namespace App.Account.Tests;

/// <summary>Jobs 14, 17, 19, 20, 21 (jobs.md B): the account screens' view models and services.</summary>
[Collection("app")]
public class AccountJobTests(AppFixture app) : IAsyncLifetime
{
    /// <summary>
    /// This is the password every sign-up uses. The reset and change tests replace it and then
    /// check that this one is refused.
    /// </summary>
    private const string Password = "First-Pass-123";

    /// <summary>
    /// Clearing before and after each test keeps a session left by a failed test from signing in
    /// the next one.
    /// </summary>
    public Task InitializeAsync() => TalvetecSession.ClearAsync();
    public Task DisposeAsync() => TalvetecSession.ClearAsync();

    /// <summary>Registers a new address through the e-mail screen; the app is then signed in with it.</summary>
    private async Task<string> SignUpAsync()
    {
        // A GUID in "N" form gives each call an address no other test has registered.
        var email = $"u{Guid.NewGuid():N}@example.test";
        var vm = new EmailAuthViewModel(EmailAuthStep.Register) { Email = email, NewPassword = Password, IsConsentAccepted = true };
        // The first submit of the Register step only asks for a code. ErrorMessage is the
        // assertion's message, so a refusal shows why.
        await vm.SubmitAsync();
        Assert.True(vm.IsCodeStep, vm.ErrorMessage);
        vm.Code = app.Server.Code(email, "registration");
        // The second submit, now carrying the code, finishes registration and must return a
        // session.
        Assert.NotNull((await vm.SubmitAsync())?.Session);
        return email;
    }

    [Fact]
    public async Task Job14_Register_WrongCodeRefused_RightCodeSignsIn_ThenSignInWithPassword()
    {
        var email = $"u{Guid.NewGuid():N}@example.test";
        var vm = new EmailAuthViewModel(EmailAuthStep.Register) { Email = email, NewPassword = Password, IsConsentAccepted = true };
        Assert.Null(await vm.SubmitAsync());
        Assert.True(vm.IsCodeStep, vm.ErrorMessage);
        var code = app.Server.Code(email, "registration");

        // This makes a wrong code of the same six-digit form. For example, 123456 becomes 123457,
        // and 999999 wraps to 0, which D6 writes as 000000. The server must therefore refuse it
        // for its value, not its shape.
        vm.Code = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");
        Assert.Null(await vm.SubmitAsync());
        Assert.True(vm.HasError);
        // A refused code must leave the app signed out.
        Assert.False(await TalvetecSession.IsAuthenticatedAsync());

        vm.Code = code;
        Assert.NotNull((await vm.SubmitAsync())?.Session);
        Assert.True(await TalvetecSession.IsAuthenticatedAsync());
        Assert.Equal(email, TalvetecSession.GetCachedLoginEmail());

        await TalvetecSession.ClearAsync();
        // With the session cleared, a view model built without a step and given SignInPassword
        // must sign in with the password just registered.
        var signIn = new EmailAuthViewModel { Email = email, SignInPassword = Password };
        Assert.NotNull((await signIn.SubmitAsync())?.Session);
        Assert.True(await TalvetecSession.IsAuthenticatedAsync());
    }

    [Fact]
    public async Task Job14_PasswordReset_NewPasswordSignsIn_OldOneRefused()
    {
        var email = await SignUpAsync();
        // Clearing first makes the reset run signed out.
        await TalvetecSession.ClearAsync();

        var reset = new EmailAuthViewModel(EmailAuthStep.ResetRequest) { Email = email, NewPassword = "Reset-Pass-456" };
        await reset.SubmitAsync();
        Assert.True(reset.IsCodeStep, reset.ErrorMessage);
        // The reset code is looked up under its own purpose, separate from the registration code.
        reset.Code = app.Server.Code(email, "password reset");
        Assert.NotNull((await reset.SubmitAsync())?.Session);

        var old = new EmailAuthViewModel { Email = email, SignInPassword = Password };
        Assert.Null(await old.SubmitAsync());
        Assert.True(old.HasError);
        Assert.NotNull((await new EmailAuthViewModel { Email = email, SignInPassword = "Reset-Pass-456" }.SubmitAsync())?.Session);
    }

    [Fact]
    public async Task Job17_LoginMethodsListed_LastMethodCannotBeUnlinked()
    {
        var email = await SignUpAsync();
        var vm = new LoginMethodsViewModel();
        await vm.LoadLoginMethodsAsync();

        var only = Assert.Single(vm.LoginMethods);
        // The single method is the e-mail address used for this session. CanUnlink is false
        // because nothing else would be left to sign in with.
        Assert.Equal(("email", email, true, false), (only.Kind, only.Detail, only.IsCurrentSession, only.CanUnlink));
        Assert.True(vm.CanAddVkid);
        // This goes straight to the API, past the view model, so the server itself must refuse to
        // unlink with "login_method_last". The reload then shows the method still there.
        var unlink = await TalvetecSession.ApiClient.UnlinkAsync(only.Kind);
        Assert.Equal("login_method_last", unlink.Error?.Code);
        await vm.LoadLoginMethodsAsync();
        Assert.Single(vm.LoginMethods);
    }

    [Fact]
    public async Task Job19_ChangePassword_OldPasswordNoLongerSignsIn()
    {
        var email = await SignUpAsync();
        var vm = new ChangePasswordViewModel { CurrentPassword = Password, NewPassword = "Changed-Pass-789" };
        // The command starts the change without awaiting it, so the test waits on ResultTask for
        // up to 20 seconds.
        vm.SubmitCommand.Execute(null);
        await Task.WhenAny(vm.ResultTask, Task.Delay(TimeSpan.FromSeconds(20)));
        // Task.WhenAny returns on timeout without throwing. IsCompleted is checked before Result
        // so a hung change fails the test instead of blocking it.
        Assert.True(vm.ResultTask.IsCompleted && vm.ResultTask.Result, vm.ErrorMessage);

        Assert.Equal("invalid_credentials", (await TalvetecSession.ApiClient.LoginAsync(email, Password, "app")).Error?.Code);
        Assert.True((await TalvetecSession.ApiClient.LoginAsync(email, "Changed-Pass-789", "app")).IsSuccess);
    }

    /// <summary>The sign-out of AuthButtonController: server logout, account logout, tokens cleared.</summary>
    [Fact]
    public async Task Job20_SignOut_EndsTheSession()
    {
        await SignUpAsync();
        // The refresh token is read before ClearAsync, so the test can later show the server
        // revoked it.
        var refreshToken = (await TalvetecSession.Store.LoadAsync())!.RefreshToken;

        await new SubscriptionSyncService().LogoutAsync();
        await TalvetecSession.ApiClient.LogoutAsync(refreshToken);
        await TalvetecSession.ClearAsync();

        Assert.False(await TalvetecSession.IsAuthenticatedAsync());
        // Refreshing with the logged-out token must be refused as revoked, not merely as unknown.
        var again = await TalvetecSession.ApiClient.RefreshAsync(refreshToken);
        Assert.Equal((401, "session_revoked"), (again.Error?.HttpStatus, again.Error?.Code));
    }

    /// <summary>A reset from another device ends every session; this one learns it at its next refresh.</summary>
    [Fact]
    public async Task Job21_SessionEndedElsewhere_RaisesSessionEnded_AndSignsOut()
    {
        var email = await SignUpAsync();
        // The reset is made straight through the API, as another device would make it. The local
        // store still holds this session's tokens.
        await TalvetecSession.ApiClient.RequestPasswordResetAsync(email, "app");
        await TalvetecSession.ApiClient.ConfirmPasswordResetAsync(email, app.Server.Code(email, "password reset"), "Other-Pass-321", "app");

        var reasons = new List<AuthSessionEndReason>();
        void OnEnded(AuthSessionEndReason r) => reasons.Add(r);
        TalvetecSession.SessionEnded += OnEnded;
        try
        {
            Assert.Equal(SessionAccessStatus.Revoked, (await TalvetecSession.RefreshAsync()).Status);
        }
        finally
        {
            // The handler is removed in finally, so a failed assertion does not leave it attached
            // to the shared session for later tests.
            TalvetecSession.SessionEnded -= OnEnded;
        }
        // The end must be reported exactly once, with the Revoked reason.
        Assert.Equal([AuthSessionEndReason.Revoked], reasons);
        Assert.False(await TalvetecSession.IsAuthenticatedAsync());
    }
}
