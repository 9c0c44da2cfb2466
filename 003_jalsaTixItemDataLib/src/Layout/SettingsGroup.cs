/*
 * Eight settings groups, Account through Developer, valued 0 to 7.
 */
namespace jalsaTix.ItemDataLib.Layout
{
	public enum SettingsGroup
	{
        Account, Security, Sync, Data, Appearance, Privacy, Integrations, Developer
    }
}
