/*
 * Builds the trusted-key set from UpdateKeys.Prod, the only keys referenced here.
 */
using System.Text.Json;
using jalsaTix.ItemDataLib.Updates;

namespace jalsaTix.Windows.Update;

internal static class UpdateTrust
{
    public static UpdateTrustedKeys ForBuild() => UpdateTrustedKeys.Create(UpdateKeys.Prod);
}
