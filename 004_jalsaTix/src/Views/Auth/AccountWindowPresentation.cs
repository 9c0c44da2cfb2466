/*
 * Says whether the account UI opens as its own window or as a page.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Security.Cryptography;
using Microsoft.Maui;

namespace jalsaTix.Views.Auth
{
    public enum AccountWindowPresentation
    {
        Window,
        Page
    }
}
