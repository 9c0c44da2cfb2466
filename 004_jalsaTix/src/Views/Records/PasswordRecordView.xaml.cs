/*
 * Shows one password record in a pane and lets the user copy its fields, reveal the password, open
 * its web site, delete it, or switch to an inline edit form. Bind must run first: it stores the
 * view model that the other handlers check, fills the password label, and builds the edit form if
 * the record arrives already in edit mode. OnPaneAppearing then loads the data, caches the
 * clipboard-clear time and shows the modify date. ToggleEdit asks the shared form coordinator to
 * open editing, while EnterEditMode and ReturnToViewMode flip the view model flag, re-hide the
 * password and raise EditModeChanged. The edit form is created once and reused, and it is resized
 * whenever a real width is known.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.Views.Forms;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.Views.Records;

public partial class PasswordRecordView : ContentView, IRecordPaneContent, IPaneView
{
    /// <summary>
    /// Set by Bind; until then most public methods return early because it is null.
    /// </summary>
    private ItemDetailViewModel m_viewModel;
    /// <summary>
    /// True while the label shows the plain password; EnterEditMode and ReturnToViewMode both reset
    /// it to false.
    /// </summary>
    private bool m_bShowPasswordOnLabel = false;
    /// <summary>
    /// Copied from the view model in OnPaneAppearing and passed only with password copies, so it
    /// stays 0 until the pane has appeared.
    /// </summary>
    private int m_timeClearClipboard;
    private Microsoft.Maui.Controls.Page? m_host;
    /// <summary>
    /// Created at most once by EnsureEditForm and kept afterwards, so later Bind calls rebind it
    /// rather than replace it.
    /// </summary>
    private PasswordFormView m_editForm;

    public Microsoft.Maui.Controls.Page? Host
    {
        get => m_host;
        set
        {
            // A form created later picks up this value in EnsureEditForm, and an existing form is
            // updated below.
            m_host = value;
            if (m_editForm is not null)
            {
                m_editForm.Host = value;
            }
        }
    }

    /// <summary>
    /// Reports false before any view model is bound.
    /// </summary>
    public bool IsEditMode => m_viewModel?.EditMode ?? false;

    public IFormViewModel FormViewModel => m_viewModel;

    public event System.EventHandler? EditModeChanged;

    public event System.EventHandler<bool>? CloseRequested;

    public PasswordRecordView()
    {
        InitializeComponent();
    }

    /// <summary>Создаёт встроенную форму редактирования и помещает её в контейнер.</summary>
    private void EnsureEditForm()
    {
        // Returning here makes repeat calls harmless, and a view model is required because the new
        // form is bound to it at once.
        if (m_editForm is not null || m_viewModel is null)
        {
            return;
        }

        m_editForm = new PasswordFormView { Host = m_host };
        m_editForm.Bind(m_viewModel);
        EditFormHost.Content = m_editForm;
    }

    public void Bind(ItemDetailViewModel viewModel)
    {
        // One chained assignment gives the XAML bindings and the code-behind the same instance.
        BindingContext = m_viewModel = viewModel;
        LabelPasswordValue.Text = m_viewModel.GetPassword(m_bShowPasswordOnLabel);
        // An existing form is only rebound. A new form is built here only when the record is
        // already in edit mode, otherwise EnterEditMode creates it.
        if (m_editForm is not null)
        {
            m_editForm.Bind(viewModel);
        }
        else if (viewModel.EditMode)
        {
            // Панель открыта сразу в режиме редактирования.
            EnsureEditForm();
        }
        // This does nothing until the view has a width and a form exists.
        UpdateFormMetrics();
    }

    public void OnPaneAppearing()
    {
        if (m_viewModel is null)
        {
            return;
        }

        // InitData runs before TimeClearClipboard and Item are read below.
        m_viewModel.InitData();
        m_timeClearClipboard = m_viewModel.TimeClearClipboard;

        // -------> DatePasswordModify
        if (m_viewModel.Item.DatePasswordModify.Ticks > 0)
        {
            LabelDatePasswordModify.IsVisible = true;
            LabelDatePasswordModify.Text = AppResource.ItemDatePasswordModify + " " + m_viewModel.Item.DatePasswordModify.ToShortDateString();

            // просроченный пароль выделяем акцентным цветом
            if (m_viewModel.Item.IsPasswordExpired &&
                Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("TextColorAccent", out var o) == true && o is not null)
            {
                LabelDatePasswordModify.TextColor = (Microsoft.Maui.Graphics.Color)o;
            }
        }
        else
        {
            LabelDatePasswordModify.IsVisible = false;
        }
        // Called after the labels are filled.
        m_viewModel.Form.NotifyPaneAppeared();
    }

    public void OnPaneDisappearing()
    {
        // A clipboard clear that a copy here scheduled still runs after the pane is left.
    }

    /// <inheritdoc />
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Layout passes with zero width are skipped because the metrics depend on it.
        if (width > 0)
        {
            UpdateFormMetrics();
        }
    }

    /// <summary>Применяет метрики формы по ширине страницы и текущему лейауту.</summary>
    private void UpdateFormMetrics()
    {
        if (Width <= 0 || m_editForm is null)
        {
            return;
        }

        var layout = AdaptiveLayoutService.Current.CurrentLayout;
        // Compact layouts host the form as an overlay, wider ones inside the record pane.
        var placement = layout.IsCompact ? FormHostKind.CompactOverlay : FormHostKind.RecordPane;
        var android = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android;
        var metrics = FormMetricsDecision.Resolve(
            FormKind.EditRecord,
            placement,
            layout.Panes,
            layout.IsCompact,
            android,
            Width);
        m_editForm.ApplyMetrics(metrics);
    }
    private async void OnItemLabelClicked(System.Object sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        // Нажатие на border (строки, web site, логин): копировать текст поля.
        Microsoft.Maui.Controls.Label? label = null;
        // The sender may be a Border holding a Label, a Border holding a layout (whose first Label
        // child is used), or a Label itself. ClipboardCopyButton_Clicked relies on the last case.
        if (sender is Microsoft.Maui.Controls.Border border)
        {
            if (border.Content is Microsoft.Maui.Controls.Label borderLabel)
            {
                label = borderLabel;
            }
            else if (border.Content is Microsoft.Maui.Controls.Layout l)
            {
                var inner = l.Children.OfType<Microsoft.Maui.Controls.Label>().FirstOrDefault();
                if (inner is not null)
                {
                    label = inner;
                }
            }
        }
        else if (sender is Microsoft.Maui.Controls.Label directLabel)
        {
            label = directLabel;
        }

        // Empty fields are ignored so nothing blank is copied.
        if (label is null || string.IsNullOrEmpty(label.Text))
        {
            return;
        }

        // A clear time of 0 is passed here, unlike the password copy below.
        await SecureClipboardService.CopySecretAsync(label.Text, AppResource.ToastCopyClipboard, 0);
    }

    private async void OnItemLabelPasswordClicked(object sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        // True is passed whatever the label state, so the copy is read with the same flag the
        // label uses when the password is shown.
        var value = m_viewModel.GetPassword(true);
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        await SecureClipboardService.CopySecretAsync(
            value,
            AppResource.ToastPasswordCopyClipboard,
            m_timeClearClipboard);
    }


    private void OnItemLabelWebSiteClicked(System.Object sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        // The popup needs a host page to show on.
        if (string.IsNullOrEmpty(LabelWebSiteValue.Text) || Host is null)
        {
            return;
        }

        var popup = new SitePopup
        {
            OnCopyButtonClickedCallback = () => ClipboardCopyButton_Clicked(),
            OnNavigateButtonClickedCallback = () => ClipboardRunButton_Clicked()
        };
        Host.ShowPopup(popup);
    }

    // ---> методы

    public void ToggleEdit()
    {
        // Works only from view mode. The task is discarded, so the coordinator runs the request
        // without this method waiting for it.
        if (m_viewModel is null || m_viewModel.EditMode)
        {
            return;
        }

        // Without a host that presents forms, nothing is requested.
        if (Host is not IFormPresenter presenter)
        {
            return;
        }

        _ = InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.EditRecord,
            RecordType.Password,
            Section: null,
            Record: m_viewModel.Item,
            FormOrigin.RecordEditButton,
            presenter,
            Host));
    }

    public void EnterEditMode()
    {
        if (m_viewModel is null || m_viewModel.EditMode)
        {
            return;
        }

        m_viewModel.EditMode = true;

        // The assignment inside the argument sets the flag to false before GetPassword reads it.
        LabelPasswordValue.Text = m_viewModel.GetPassword(m_bShowPasswordOnLabel = false);

        // The form must exist before UpdateFormMetrics, which skips a null form.
        EnsureEditForm();
        UpdateFormMetrics();
        EditModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReturnToViewMode()
    {
        if (m_viewModel is null || !m_viewModel.EditMode)
        {
            return;
        }

        // The form stays in EditFormHost; only the flag and the password label change.
        m_viewModel.EditMode = false;
        LabelPasswordValue.Text = m_viewModel.GetPassword(m_bShowPasswordOnLabel = false);
        EditModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveAsync()
    {
        if (m_viewModel is null || Host is null)
        {
            return;
        }

        // The item is removed only after the user confirms.
        var ok = await FormDialogService.ConfirmAsync(Host,
            AppResource.ItemDeleteTitle,
            AppResource.ItemDeleteQ,
            AppResource.ItemDeleteOK,
            AppResource.ItemDeleteCancel);

        if (ok)
        {
            await m_viewModel.RemoveItem();
            // Raised only after RemoveItem completes.
            CloseRequested?.Invoke(this, false);
        }
    }

    private void OnClickedShowPassword(System.Object sender, System.EventArgs e)
    {
        if (m_viewModel is null)
        {
            return;
        }

        // The label and the icon both follow the new flag value.
        m_bShowPasswordOnLabel = !m_bShowPasswordOnLabel;
        LabelPasswordValue.Text = m_viewModel.GetPassword(m_bShowPasswordOnLabel);
        // The argument is inverted, so the closed-eye icon shows while the password is hidden.
        SetImageButtonEye(ImageButtonEyeView, !m_bShowPasswordOnLabel);
    }

    private void SetImageButtonEye(Microsoft.Maui.Controls.ImageButton button, bool isPassword)
    {
        var isDark = Microsoft.Maui.Controls.Application.Current != null &&
                     Microsoft.Maui.Controls.Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;

        // The theme is checked on each call, so the icon matches the theme current at the time of
        // the click.
        string eyeClose = isDark ? "eye_close_white.png" : "eye_close_black.png";
        string eyeOpen = isDark ? "eye_white.png" : "eye_black.png";

        string iconName = isPassword ? eyeClose : eyeOpen;

        var newSource = Microsoft.Maui.Controls.ImageSource.FromFile(iconName);
        button.Source = newSource;
    }

    private void ClipboardCopyButton_Clicked()
    {
        // Reuses the label handler with the web site label as sender, so the copy gets a clear
        // time of 0.
        OnItemLabelClicked(LabelWebSiteValue, new Microsoft.Maui.Controls.TappedEventArgs(LabelWebSiteValue));
    }
    private void ClipboardRunButton_Clicked()
    {
        string strUrl = LabelWebSiteValue.Text;
        try
        {
            // Text with no scheme, such as "example.com", makes the Uri constructor throw
            // UriFormatException, which leads to the retry below.
            Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(strUrl));
        }
        catch (UriFormatException)
        {
            // Add handing for URI's with unsupported URI scheme.
            if (strUrl.IndexOf("http:") > 0 || strUrl.IndexOf("https:") > 0)
            {
                return;
            }
            // add https:// 
            try
            {
                strUrl = "https://" + strUrl;
                Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(strUrl));
            }
            catch { }
        }
        catch { }
    }
}
