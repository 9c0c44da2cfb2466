/*
 * Gives the severity of an auth notice: success, error or warning.
 */
using jalsaTix.Services.Auth;
using jalsaTix.Services.EmailAuth;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Views.Auth
{
    public enum NoticeKind
    {
        Success,
        Error,
        Warning,
    }

}
