/*
 * Names the four top-level sections of the app shell.
 */
namespace jalsaTix.Services.Layout;

public enum ShellSection
{
    Categories,
    Totp,
    Settings,
    Support
}
