using System.Diagnostics;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels.Auth;
using jalsaTix.Views;
using jalsaTix.Views.Auth;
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
/// The vault jobs as a user does them, in one launch of the app (its statics are per process):
/// 002's App runs on the host's stand-in in this process, and each step clicks the buttons of the
/// page the window shows, on the host's main thread. The steps run in name order.
/// </summary>
public class VaultJobTests(VaultJobTests.RunningApp app) : IClassFixture<VaultJobTests.RunningApp>
{
    private const string Master = "Harbour-Lantern-Quiet-73";

    [Fact]
    public void Step1_Job1_CreateVaultWithMasterPassword()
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
    public void Step2_Job2_SetPin_ThenPinLockerAsks()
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
    public void Step3_Job3_UnlockWithPin()
    {
        app.EnterPin(app.WaitFor<PinLockerPage>(), "1357");

        app.WaitFor<WelcomeAuthPage>();
        Assert.False(VaultLockService.IsLocked);
    }

    [Fact]
    public void Step4_Job9_LockNow_ShowsLockPage()
    {
        app.WaitFor<WelcomeAuthPage>();
        app.OnUi(() => VaultLockService.LockAsync(LockReason.Manual)).Wait(TimeSpan.FromSeconds(20));

        Assert.True(VaultLockService.IsLocked);
        app.WaitFor<PinLockerPage>();
    }

    [Fact]
    public void Step5_Job3_FiveWrongPins_LockOutToMasterPassword()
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
    public void Step6_Job5_UnlockWithMasterPassword_ThenNewPin()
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

    /// <summary>One launch of the app on a thread of its own, with a fresh data folder.</summary>
    public sealed class RunningApp : IDisposable
    {
        private readonly string _data = Path.Combine(Path.GetTempPath(), "jalsatix-vault-" + Guid.NewGuid().ToString("N"));
        private readonly Thread _thread;
        private Exception? _fatal;

        public RunningApp()
        {
            Environment.SetEnvironmentVariable("JALSATIX_DATA", _data);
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

        public T OnUi<T>(Func<T> work)
        {
            var done = Until(() => Application.Current?.Dispatcher, "app started")!
                .DispatchAsync(work);
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "main thread busy");
            return done.Result;
        }

        public void OnUi(Action work) => OnUi(() => { work(); return 0; });

        /// <summary>Waits until the window shows a page of type T (the top modal's current page).</summary>
        public T WaitFor<T>() where T : Page => (T)Until(() => OnUi(() =>
        {
            var root = WinUIHost.Window?.Page;
            var modal = root?.Navigation.ModalStack;
            var shown = modal is { Count: > 0 } ? modal[^1] : root;
            return shown is NavigationPage navigation ? navigation.CurrentPage : shown;
        }) as T, typeof(T).Name)!;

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

        /// <summary>The user clicks the button (it does nothing while disabled).</summary>
        public void Click(Button button) => OnUi(() => ((IButton)button).Clicked());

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
