/*
 * Shell subclass whose constructor only loads its XAML-declared content.
 */
using Microsoft.Maui.Controls;

namespace jalsaTix;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
