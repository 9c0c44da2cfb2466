using System.Diagnostics;
using App.Account.Tests;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels.Auth;
using jalsaTix.Views;
using jalsaTix.Views.Auth;
using jalsaTix.Views.CardsTotp;
using jalsaTix.Views.Forms;
using jalsaTix.Views.Panes;
using jalsaTix.Views.Popups;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The app is one instance per user (a named mutex held until the process ends): the child
// processes of StartTests run first, one class at a time, before this process launches the app.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("WinUI.Tests.ByName", "WinUI.Tests")]
[assembly: TestCaseOrderer("WinUI.Tests.ByName", "WinUI.Tests")]

namespace WinUI.Tests;

/// <summary>
/// The jobs as a user does them, in one launch of the app (its statics are per process): the
/// vault created and unlocked, an account registered (stubs/ApiServer), then the main window.
/// 002's App runs on the host's stand-in in this process, and each step clicks the buttons of the
/// page the window shows, on the host's main thread, and answers the host's dialogs, alerts and
/// menus on standard input. The steps run in name order.
/// </summary>
public class VaultJobTests(VaultJobTests.RunningApp app) : IClassFixture<VaultJobTests.RunningApp>
{
    private const string Master = "Harbour-Lantern-Quiet-73";
    private const string AccountPassword = "Account-Pass-123";
    private const string ChangedPassword = "Changed-Pass-456";

    [Fact]
    public void Step01_Job1_CreateVaultWithMasterPassword()
    {
        var firstRun = app.WaitFor<VaultFirstRunPage>();
        app.Click(app.OnUi(() => firstRun.FindByName<AuthChoiceCard>("CardCreate").FindByName<Button>("HitButton")));
        var page = app.WaitFor<MasterPasswordPage>();
        app.OnUi(() =>
        {
            var form = (MasterPasswordCreateViewModel)page.BindingContext;
            form.Password = Master;
            form.Repeat = Master;
        });
        app.Click(app.OnUi(() => page.FindByName<Button>("SaveButton")));

        app.WaitFor<PinSettingPage>();
        Assert.True(File.Exists(Path.Combine(app.Vault, "jalsatix4.talvetec")));
    }

    [Fact]
    public void Step02_Job2_SetPin_ThenPinLockerAsks()
    {
        var setup = app.WaitFor<PinSettingPage>();
        // A repeat that differs is refused and the entry starts over.
        app.EnterPin(setup, "1357");
        app.EnterPin(setup, "2468");
        Assert.NotNull(app.OnUi(() => ((PinSetupViewModel)setup.BindingContext).ErrorText));
        Assert.False(File.Exists(Path.Combine(app.Vault, "jalsatix.vault.pin")));

        app.EnterPin(setup, "1357");
        app.EnterPin(setup, "1357");

        app.WaitFor<PinLockerPage>();
        Assert.True(File.Exists(Path.Combine(app.Vault, "jalsatix.vault.pin")));
    }

    [Fact]
    public void Step03_Job3_UnlockWithPin()
    {
        app.EnterPin(app.WaitFor<PinLockerPage>(), "1357");

        app.WaitFor<WelcomeAuthPage>();
        Assert.False(VaultLockService.IsLocked);
    }

    [Fact]
    public void Step04_Job9_LockNow_ShowsLockPage()
    {
        app.WaitFor<WelcomeAuthPage>();
        app.OnUi(() => VaultLockService.LockAsync(LockReason.Manual)).Wait(TimeSpan.FromSeconds(20));

        Assert.True(VaultLockService.IsLocked);
        app.WaitFor<PinLockerPage>();
    }

    [Fact]
    public void Step05_Job3_FiveWrongPins_LockOutToMasterPassword()
    {
        var locker = app.WaitFor<PinLockerPage>();
        for (var attempt = 1; attempt < 5; attempt++)
        {
            app.EnterPin(locker, "0000");
            Assert.Contains((5 - attempt).ToString(), app.OnUi(() => ((PinUnlockViewModel)locker.BindingContext).ErrorText));
        }
        app.EnterPin(locker, "0000");

        var master = app.WaitFor<ForgotPINPage>();
        Assert.Equal(MasterUnlockReason.PinLockedOut, app.OnUi(() => ((MasterUnlockViewModel)master.BindingContext).Reason));
        Assert.True(VaultLockService.IsLocked);
    }

    [Fact]
    public void Step06_Job5_UnlockWithMasterPassword_ThenNewPin()
    {
        var page = app.WaitFor<ForgotPINPage>();
        var form = app.OnUi(() => (MasterUnlockViewModel)page.BindingContext);
        app.OnUi(() => form.Password = "Wrong-Password-1");
        app.Click(app.OnUi(() => page.FindByName<Button>("CheckButton")));
        app.Until(() => form.IsErrorVisible, "wrong password error");
        Assert.True(VaultLockService.IsLocked);

        app.OnUi(() => form.Password = Master);
        app.Click(app.OnUi(() => page.FindByName<Button>("CheckButton")));
        var setup = app.WaitFor<PinSettingPage>();
        Assert.False(VaultLockService.IsLocked);
        app.EnterPin(setup, "2468");
        app.EnterPin(setup, "2468");

        // As after the first PIN, the lock page asks for the new one, and the lockout is over.
        app.EnterPin(app.WaitFor<PinLockerPage>(), "2468");
        app.WaitFor<WelcomeAuthPage>();
    }

    [Fact]
    public void Step07_Job14_RegisterByEmail_OpensMainWindow()
    {
        var welcome = app.WaitFor<WelcomeAuthPage>();
        var window = app.OnUi(() => (AccountWindowView)welcome.FindByName<Grid>("Host").Children[0]);
        app.Click(app.OnUi(() => window.FindByName<Button>("CreateButton")));
        var email = app.Email;
        app.OnUi(() =>
        {
            window.ViewModel.EmailFlow.Email = email;
            window.ViewModel.EmailFlow.NewPassword = AccountPassword;
        });
        // Without the consent ticked, the register step refuses.
        app.Click(app.OnUi(() => window.FindByName<Button>("RegisterButton")));
        Assert.False(app.OnUi(() => window.ViewModel.EmailFlow.IsCodeStep));
        app.OnUi(() => window.FindByName<CheckBox>("ConsentCheckBox").IsChecked = true);
        app.Register(window, email);

        app.WaitFor<AdaptiveShellPage>();
        Assert.Equal(email, jalsaTix.Services.EmailAuth.TalvetecSession.GetCachedLoginEmail());
    }

    [Fact]
    public void Step08_Job44_SettingsCheckForUpdates_ShowsTheVerdict()
    {
        var shell = app.OpenFromRail("ButtonSettings");
        app.ClickText("Check for updates");

        app.Until(() => WinUIHost.LastPage?.Contains("label: The update server cannot be reached.") == true, "the check's verdict");
        // The update row and the app's version label read the program's one version.
        Assert.Equal(2, WinUIHost.LastPage!.Split('\n').Count(line => line.Trim() == "label: Version 1.0.0.0"));
    }

    [Fact]
    public void Step09_Job41_TypedPasswordLifetimeAndClipboardTime_KeptWhenSettingsIsLeft()
    {
        TypeLifetimeAndClipboardTime("120", "45");
        app.OpenFromRail("ButtonTotp");

        app.Until(() => BaseViewModel.SharedDataStore.GetSettingsData() is { PasswordTimeValid: 120, TimeClearClipboard: 45 }, "the typed values stored");
    }

    [Fact]
    public void Step10_Job11_ChangePinInSettings_NewPinUnlocks()
    {
        app.OpenFromRail("ButtonSettings");
        app.ClickText("PIN");
        var setup = app.WaitFor<PinSettingPage>();
        app.EnterPin(setup, "9753");
        app.EnterPin(setup, "9753");
        app.WaitFor<AdaptiveShellPage>();

        app.ClickText("Lock now");
        var locker = app.WaitFor<PinLockerPage>();
        app.EnterPin(locker, "2468");
        Assert.Contains("4", app.OnUi(() => ((PinUnlockViewModel)locker.BindingContext).ErrorText));
        app.EnterPin(locker, "9753");
        app.WaitFor<AdaptiveShellPage>();
        Assert.False(VaultLockService.IsLocked);
    }

    [Fact]
    public void Step11_Job34_TotpDetailsMenu_ExportQr()
    {
        var shell = app.OpenFromRail("ButtonTotp");
        app.ClickText("Add");
        var card = app.Until(() => app.OnUi(() => RunningApp.Descendant<InlineRecordFormCard>(shell)), "the TOTP form");
        app.OnUi(() =>
        {
            var form = (TotpFormViewModel)RunningApp.Descendant<TotpFormView>(card)!.BindingContext;
            (form.Issuer, form.Account, form.SecretInput) = ("Example", "alice@example.com", "JBSWY3DPEHPK3PXP");
        });
        app.Click(app.OnUi(() => card.FindByName<Button>("SaveButton")));
        var pane = app.Until(() => app.OnUi(() => RunningApp.Descendant<TotpPaneView>(shell)), "the TOTP pane");
        var more = app.Until(() => app.OnUi(() => pane.SidePanelMoreAnchor is { IsVisible: true } anchor ? anchor : null), "the details panel's menu");

        // The details panel's menu is answered on standard input, as the host asks.
        Console.SetIn(new StringReader("Export as QR code\n"));
        app.Click(more);
        app.ClickText("Show");
        // Showing the secret asks for the PIN first.
        app.OnUi(() => RunningApp.Descendant<Entry>(RunningApp.Shown()!)!.Text = "9753");
        app.ClickText("OK");
        app.Until(() => app.OnUi(() => RunningApp.Descendant<TotpQrExportView>(shell)), "the QR export");
        app.ClickText("Close");
    }

    [Fact]
    public void Step12_Job17_Job19_LoginMethods_AlertsAnswered_ChangePassword()
    {
        var shell = app.OpenFromRail("ButtonSettings");
        app.ClickText("Sign-in methods");
        app.WaitFor<jalsaTix.Views.Account.LoginMethodsPage>();

        // The confirmation is an alert the host asks on standard input: an empty line cancels.
        Console.SetIn(new StringReader("\n"));
        app.ClickText("Sign out on all devices");
        app.Until(() => app.Printed("[alert] Sign out on all devices"), "the sign-out alert");
        Assert.True(app.OnUi(() => jalsaTix.Services.EmailAuth.TalvetecSession.IsAuthenticatedAsync()).Result);

        app.ClickText("Change password");
        var change = app.WaitFor<jalsaTix.Views.Account.ChangePasswordPage>();
        app.OnUi(() =>
        {
            var form = (ChangePasswordViewModel)change.BindingContext;
            (form.CurrentPassword, form.NewPassword) = (AccountPassword, ChangedPassword);
        });
        Console.SetIn(new StringReader("1\n"));
        app.ClickText("Change password");
        app.Until(() => app.Printed("[alert] Change password"), "the done alert");
        var methods = app.WaitFor<jalsaTix.Views.Account.LoginMethodsPage>();
        Assert.True(app.OnUi(() => change.ResultTask).Result);
        // Back to the main window.
        app.OnUi(() => methods.Navigation.PopAsync());
        app.WaitFor<AdaptiveShellPage>();
    }

    [Fact]
    public void Step13_Job41_Language_RussianThenEnglish_RebuildsTheWindow()
    {
        ChooseLanguage("Russian");
        app.Until(() => WinUIHost.LastPage?.Contains("label: Настройки") == true, "the window in Russian");
        // From the Russian window, another language: the picker's names are those it was built with.
        ChooseLanguage("Chinese (Simplified)");
        app.Until(() => WinUIHost.LastPage?.Contains("label: 设置") == true, "the window in Chinese");
        ChooseLanguage("English");
        app.Until(() => WinUIHost.LastPage?.Contains("label: Settings") == true, "the window in English");
    }

    [Fact]
    public void Step14_Job25_DocumentWithPhoto_PhotoOpensFullScreen()
    {
        var shell = app.OpenFromRail("ButtonCategories");
        app.ClickRow("Documents");
        // The type picker, then the form: a name and a photo from a file (the host's open dialog).
        app.ClickText("Add record");
        app.ClickRow("Other document");
        var form = app.Until(() => app.OnUi(() => RunningApp.Descendant<DocumentFormView>(shell)), "the document form");
        app.OnUi(() => form.FindByName<Entry>("NameEntry").Text = "Lease");
        var photo = Path.Combine(Path.GetTempPath(), $"jalsatix-photo-{Guid.NewGuid():N}.png");
        using (var bitmap = new SkiaSharp.SKBitmap(1200, 800))
        {
            bitmap.Erase(SkiaSharp.SKColors.SteelBlue);
            File.WriteAllBytes(photo, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        }
        Console.SetIn(new StringReader(photo + "\n"));
        app.ClickText("Choose from gallery");
        app.Until(() => WinUIHost.LastPage?.Contains("button: Delete") == true, "the photo in the form");
        app.ClickText("Save");
        app.ClickRow("Lease");
        var slide = app.Until(() => app.OnUi(() => RunningApp.Descendant<Border>(shell, b => b.BindingContext is DocumentVisualCarouselItem { IsPhoto: true })), "the photo slide");
        WinUIHost.Tap(slide);
        app.Until(() => app.OnUi(() => RunningApp.Shown() is { } page ? RunningApp.Descendant<FullScreenImagePopup>(page) : null), "the photo full screen");
        app.ClickRow("✕");
        app.WaitFor<AdaptiveShellPage>();
    }

    [Fact]
    public void Step15_Job46_Subscribe_AsksAutoRenewConsent_ThenUnpaidPaymentEnds()
    {
        var shell = app.OpenFromRail("ButtonSettings");
        app.ClickText("Renew subscription");
        var offer = app.WaitFor<SubscriptionPage>();
        // Windows lays the shown page out (the host stand-in lays out none): it stays open.
        app.OnUi(() => ((Microsoft.Maui.IView)offer).Arrange(new Microsoft.Maui.Graphics.Rect(0, 0, 1280, 800)));

        // The consent comes before any payment: cancelled, nothing is bought.
        app.ClickText("Subscribe");
        app.ClickText("Cancel");
        app.WaitFor<SubscriptionPage>();
        Assert.False(app.Printed("[open] " + app.Server.BaseUrl + "/pay/"));

        app.ClickText("Subscribe");
        app.ClickText("Continue");
        app.Until(() => app.Printed("[open] " + app.Server.BaseUrl + "/pay/"), "the payment page");
        // Nobody pays here: the order fails and the app's wait for it ends with no subscription.
        app.Until(() => !jalsaTix.Services.TBankPayment.PaymentActivityTracker.IsActive, "the end of the payment");
        Assert.Equal(jalsaTix.Subscriptions.Subscriptions.TypeSubscription.None, jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription());
        app.ClickText("✕");
        app.WaitFor<AdaptiveShellPage>();
    }

    [Fact]
    public void Step16_Job20_SignOutFromSettingsTile_SignInAgain_TileShowsTheAccount()
    {
        var shell = app.OpenFromRail("ButtonSettings");
        var pane = app.OnUi(() => shell.FindByName<SettingsPaneView>("SettingsPane"));
        WinUIHost.Tap(app.OnUi(() => pane.FindByName<Border>("SettingsAuthBorder")));
        app.ClickText("Sign out");

        var welcome = app.WaitFor<WelcomeAuthPage>();
        var window = app.OnUi(() => (AccountWindowView)welcome.FindByName<Grid>("Host").Children[0]);
        app.Click(app.OnUi(() => window.FindByName<Button>("EmailButton")));
        app.OnUi(() =>
        {
            window.ViewModel.EmailFlow.Email = app.Email;
            window.ViewModel.EmailFlow.SignInPassword = ChangedPassword;
        });
        app.Click(app.OnUi(() => window.FindByName<Button>("SignInButton")));

        app.Until(() => app.OnUi(() => RunningApp.Shown() == shell && pane.FindByName<Button>("ButtonLoginMethods").IsVisible), "the tile showing the account");
        Assert.True(app.OnUi(() => pane.FindByName<HorizontalStackLayout>("SettingsAuthConnectedView").IsVisible));
    }

    [Fact]
    public void Step17_Job20_SignOutFromSettingsTile_RegisterAnother_RailShowsThem()
    {
        var shell = app.OpenFromRail("ButtonSettings");
        WinUIHost.Tap(app.OnUi(() => shell.FindByName<SettingsPaneView>("SettingsPane").FindByName<Border>("SettingsAuthBorder")));
        app.ClickText("Sign out");

        var welcome = app.WaitFor<WelcomeAuthPage>();
        var window = app.OnUi(() => (AccountWindowView)welcome.FindByName<Grid>("Host").Children[0]);
        app.Click(app.OnUi(() => window.FindByName<Button>("CreateButton")));
        var other = $"o{Guid.NewGuid():N}@example.test";
        app.OnUi(() =>
        {
            window.ViewModel.EmailFlow.Email = other;
            window.ViewModel.EmailFlow.NewPassword = AccountPassword;
            window.FindByName<CheckBox>("ConsentCheckBox").IsChecked = true;
        });
        app.Register(window, other);

        // Back on the main window, built before: its rail's account button shows the new account.
        app.Until(() => app.OnUi(() => RunningApp.Shown() == shell
            && shell.FindByName<NavRailView>("NavRail").FindByName<Label>("AuthLabel").Text == other), "the rail showing the new account");
    }

    [Fact]
    public void Step18_Job20_SignOutOnAllDevices_Confirmed()
    {
        var shell = app.OpenFromRail("ButtonSettings");
        app.ClickText("Sign-in methods");
        app.WaitFor<jalsaTix.Views.Account.LoginMethodsPage>();
        // The confirmation, then the done message.
        Console.SetIn(new StringReader("1\n\n"));
        app.ClickText("Sign out on all devices");
        app.WaitFor<AdaptiveShellPage>();
        Assert.False(app.OnUi(() => jalsaTix.Services.EmailAuth.TalvetecSession.IsAuthenticatedAsync()).Result);
        // Settings, still open under the page, shows this device signed out.
        var pane = app.OnUi(() => shell.FindByName<SettingsPaneView>("SettingsPane"));
        app.Until(() => app.OnUi(() => pane.FindByName<HorizontalStackLayout>("SettingsAuthLoginView").IsVisible), "the signed-out tile");
        Assert.False(app.OnUi(() => pane.FindByName<Button>("ButtonLoginMethods").IsVisible));
    }

    [Fact]
    public void Step19_Job13_GoogleSignIn_ReturnsThroughTheProtocolCallback()
    {
        // Signed out, the next unlock asks for an account.
        app.WaitFor<AdaptiveShellPage>();
        app.ClickText("Lock now");
        app.EnterPin(app.WaitFor<PinLockerPage>(), "9753");
        var welcome = app.WaitFor<WelcomeAuthPage>();
        var window = app.OnUi(() => (AccountWindowView)welcome.FindByName<Grid>("Host").Children[0]);
        var google = app.OnUi(() => window.FindByName<AuthProviderButton>("GoogleButton").FindByName<Button>("HitButton"));
        var openAuth = "[open] " + app.Server.BaseUrl + "/o/oauth2/v2/auth";
        app.Click(google);
        // The user closes the browser unfinished: no callback comes, and once the wait for one is
        // over (three minutes) the button starts a new sign-in.
        var abandoned = app.Until(() => app.PrintedLine(openAuth), "the browser");
        Thread.Sleep(TimeSpan.FromSeconds(185));
        app.Click(google);

        // The browser signs in at Google (the stand-in server) and is sent to the app's redirect
        // address, which Windows hands to a new instance of the app; that one passes it on to this one.
        var address = app.Until(() => app.PrintedLine(openAuth) is { } line && line != abandoned ? line : null, "the browser again")["[open] ".Length..];
        var email = $"g{Guid.NewGuid():N}@example.test";
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = http.GetAsync(address + "&login_hint=" + Uri.EscapeDataString(email)).Result.Headers.Location!.ToString();
        var second = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        second.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "jalsaTix.WinUI.dll"));
        second.ArgumentList.Add("----ms-protocol:" + redirect);
        using (var process = Process.Start(second)!)
            Assert.True(process.WaitForExit(60_000));

        app.WaitFor<AdaptiveShellPage>();
        Assert.Equal(email, jalsaTix.Services.GoogleAuth.GoogleUserInfoService.GetCachedEmail());
        Assert.True(app.OnUi(() => jalsaTix.Services.Auth.AuthState.IsAuthenticatedAsync()).Result);
    }

    [Fact]
    public void Step20_Job40_AutoSyncOn_NextLaunchSyncsAndShowsTheResult()
    {
        using var server = new ItemDataLib.Tests.RcloneServer();
        var shell = app.OpenFromRail("ButtonSettings");
        var pane = app.OnUi(() => shell.FindByName<SettingsPaneView>("SettingsPane"));
        app.OnUi(() =>
        {
            var entries = pane.GetVisualTreeDescendants().OfType<Entry>().Where(entry => entry.Keyboard != Keyboard.Numeric).ToList();
            (entries[0].Text, entries[1].Text, entries[2].Text) = (server.Address.ToString(), ItemDataLib.Tests.RcloneServer.User, ItemDataLib.Tests.RcloneServer.Pass);
            pane.FindByName<Microsoft.Maui.Controls.Switch>("SwitchAutoSync").IsToggled = true;
        });
        app.Until(() => BaseViewModel.SharedDataStore.GetSettingsData().IsAutoSync, "auto-sync stored");

        // The next launch of the main window (after an unlock) syncs on its own.
        app.ClickText("Lock now");
        app.EnterPin(app.WaitFor<PinLockerPage>(), "9753");
        app.Until(() => WinUIHost.LastPage?.Contains("label: Sync complete.") == true, "the sync's result");
        app.ClickText("Close");
        Assert.True(File.Exists(Path.Combine(server.Root, "jalsaTix", jalsaTix.ItemDataLib.Services.UniDataStore.VaultHeaderFileName)));
        Assert.NotEqual(DateTime.MinValue, BaseViewModel.SharedDataStore.GetSettingsData().LastTimeSync);
    }

    [Fact]
    public void Step21_Job41_TypedValues_KeptWhenTheWindowIsClosedOnSettings()
    {
        TypeLifetimeAndClipboardTime("33", "22");
        WinUIHost.CloseWindow();
        app.Until(() => app.Ended, "the program's end");

        // The next start: the vault unlocked by PIN, as its lock page does, holds the typed values.
        Assert.Equal(jalsaTix.ItemDataLib.Vault.PinUnlockResult.Success, BaseViewModel.CreateSharedVaultKeyService().UnlockWithPin("9753"));
        Assert.True(BaseViewModel.SharedDataStore.GetSettingsData() is { PasswordTimeValid: 33, TimeClearClipboard: 22 });
    }

    /// <summary>Types the password lifetime and the clipboard clear time in Settings.</summary>
    private void TypeLifetimeAndClipboardTime(string lifetime, string clipboard)
    {
        var shell = app.OpenFromRail("ButtonSettings");
        app.OnUi(() =>
        {
            var entries = shell.FindByName<SettingsPaneView>("SettingsPane").GetVisualTreeDescendants()
                .OfType<Entry>().Where(entry => entry.Keyboard == Keyboard.Numeric).ToList();
            (entries[0].Text, entries[1].Text) = (lifetime, clipboard);
        });
    }

    private void ChooseLanguage(string language)
    {
        var shell = app.Until(() => app.OnUi(() => RunningApp.Shown() as AdaptiveShellPage), "the main window");
        app.OpenFromRail("ButtonSettings");
        var picker = app.Until(() => app.OnUi(() =>
            RunningApp.Descendant<Picker>(shell, p => p.ItemsSource is IList<string> names && names.Contains(language))), "the language picker");
        app.OnUi(() => picker.SelectedItem = language);
        // The window gets a new main page, built in the chosen language.
        app.Until(() => app.OnUi(() => RunningApp.Shown() is AdaptiveShellPage rebuilt && rebuilt != shell), "the rebuilt window");
    }

    /// <summary>One launch of the app on a thread of its own, with a fresh data folder.</summary>
    public sealed class RunningApp : IDisposable
    {
        private readonly string _data = Path.Combine(Path.GetTempPath(), "jalsatix-vault-" + Guid.NewGuid().ToString("N"));
        private readonly Thread _thread;
        private Exception? _fatal;

        private readonly List<string> _printed = new();

        public RunningApp()
        {
            WinUIHost.Output += line => { lock (_printed) _printed.Add(line); };
            // The app reads its version from its entry assembly: 002, as when its Main starts it.
            System.Reflection.Assembly.SetEntryAssembly(typeof(jalsaTix.WinUI.App).Assembly);
            Environment.SetEnvironmentVariable("JALSATIX_DATA", _data);
            Environment.SetEnvironmentVariable("JALSATIX_API_BASE_URL", Server.BaseUrl);
            _thread = new Thread(() =>
            {
                try
                {
                    WinUIHost.Run(() => new jalsaTix.WinUI.App());
                }
                catch (Exception ex)
                {
                    _fatal = ex;
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public string Vault => Path.Combine(_data, "Data", "vault");

        /// <summary>The e-mail the user registers with (Step07) and signs in with again.</summary>
        public string Email { get; } = $"u{Guid.NewGuid():N}@example.test";

        /// <summary>stubs/ApiServer, which the app reaches through JALSATIX_API_BASE_URL.</summary>
        public StandInServer Server { get; } = new("--PendingSeconds", "1");

        public T OnUi<T>(Func<T> work)
        {
            var done = Until(() => Application.Current?.Dispatcher, "app started")!
                .DispatchAsync(work);
            if (!done.Wait(TimeSpan.FromSeconds(30)))
                throw _fatal != null ? new InvalidOperationException("The app ended", _fatal) : new TimeoutException("main thread busy");
            return done.Result;
        }

        public void OnUi(Action work) => OnUi(() => { work(); return 0; });

        /// <summary>Waits until the window shows a page of type T (the top modal's current page).</summary>
        public T WaitFor<T>() where T : Page => (T)Until(() => OnUi(Shown) as T, typeof(T).Name)!;

        public T Until<T>(Func<T> probe, string what)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                if (_fatal != null)
                    throw new InvalidOperationException("The app ended", _fatal);
                var value = probe();
                if (value is not null and not false)
                    return value;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"No {what}; the window shows: {WinUIHost.LastPage}");
        }

        /// <summary>Whether the app's launch has ended (its window closed).</summary>
        public bool Ended => !_thread.IsAlive;

        /// <summary>
        /// The user, with the account window's form filled in and its consent ticked, registers: the
        /// code the server mailed, then "Not now" to the offer of a second sign-in method.
        /// </summary>
        public void Register(AccountWindowView window, string email)
        {
            Click(OnUi(() => window.FindByName<Button>("RegisterButton")));
            Until(() => OnUi(() => window.ViewModel.EmailFlow.IsCodeStep), "code step");
            OnUi(() => window.ViewModel.EmailFlow.Code = Server.Code(email, "registration"));
            Click(OnUi(() => window.FindByName<Button>("ConfirmButton")));
            ClickText("Not now");
        }

        /// <summary>The user clicks the button (it does nothing while disabled).</summary>
        public void Click(Button button) => OnUi(() => ((IButton)button).Clicked());

        /// <summary>The user opens a part of the main window from its navigation rail (ButtonSettings, ButtonTotp...).</summary>
        public AdaptiveShellPage OpenFromRail(string button)
        {
            var shell = WaitFor<AdaptiveShellPage>();
            Click(OnUi(() => shell.FindByName<NavRailView>("NavRail").FindByName<Button>(button)));
            return shell;
        }

        /// <summary>Whether the host printed a line starting with this text (a page, a dialog's question).</summary>
        public bool Printed(string start) => PrintedLine(start) != null;

        /// <summary>The last line the host printed that starts with this text.</summary>
        public string? PrintedLine(string start)
        {
            lock (_printed)
                return _printed.LastOrDefault(line => line.StartsWith(start));
        }

        /// <summary>
        /// The user clicks the item (a list row, a tile) showing this text: its focus button where
        /// it has one (it covers the item), else its tap, else the list selects the item.
        /// </summary>
        public void ClickRow(string text)
        {
            var click = Until(() => OnUi(() =>
            {
                Element? node = Shown() is { } page ? Descendant<Label>(page, l => l.Text == text && l.IsVisible) : null;
                for (Element? child = null; node != null; child = node, node = node.Parent)
                {
                    if ((node as View)?.FindByName<Button>("FocusButton") is { } button)
                        return () => Click(button);
                    if (node is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                        return () => WinUIHost.Tap(view);
                    if (node is SelectableItemsView items && child!.BindingContext is { } item)
                        return () => OnUi(() => items.SelectedItem = item);
                }
                return (Action?)null;
            }), $"item \"{text}\"");
            click();
        }

        /// <summary>The user clicks the visible, enabled button with this text on the page the window shows.</summary>
        public void ClickText(string text) => Click(Until(() => OnUi(() =>
            Shown() is { } page ? Find(page, text) : null), $"button \"{text}\""));

        /// <summary>The first element of type T in the element's visual tree.</summary>
        public static T? Descendant<T>(Element element, Func<T, bool>? match = null) where T : Element =>
            element is T found && match?.Invoke(found) != false ? found
                : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()
                    .Select(child => Descendant(child, match)).FirstOrDefault(found => found != null);

        public static Page? Shown()
        {
            var root = WinUIHost.Window?.Page;
            var modal = root?.Navigation.ModalStack;
            var shown = modal is { Count: > 0 } ? modal[^1] : root;
            return shown is NavigationPage navigation ? navigation.CurrentPage : shown;
        }

        private static Button? Find(Element element, string text)
        {
            if (element is VisualElement { IsVisible: false })
                return null;
            if (element is Button { IsEnabled: true } button && button.Text == text)
                return button;
            return ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()
                .Select(child => Find(child, text)).FirstOrDefault(found => found != null);
        }

        /// <summary>Clicks the pad's digit keys, each once the pad takes input again (after an error's shake).</summary>
        public void EnterPin(Page page, string pin)
        {
            var pad = OnUi(() => page.FindByName<PinPadView>("Pad"));
            foreach (var digit in pin)
            {
                Until(() => OnUi(() => !pad.IsInputBlocked), "pin pad input");
                Click(OnUi(() => pad.FindByName<Button>("Key" + digit)));
            }
        }

        public void Dispose()
        {
            WinUIHost.Stop();
            _thread.Join(TimeSpan.FromSeconds(10));
            Server.Dispose();
            try { Directory.Delete(_data, true); } catch (IOException) { }
        }
    }
}

/// <summary>Runs classes, and a class's tests, in the order of their names (the vault steps build on each other).</summary>
public sealed class ByName : ITestCaseOrderer, ITestCollectionOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        => testCases.OrderBy(test => test.TestMethod.Method.Name, StringComparer.Ordinal);

    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        => testCollections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
}
