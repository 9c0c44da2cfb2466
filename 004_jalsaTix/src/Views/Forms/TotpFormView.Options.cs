namespace jalsaTix.Views.Forms;

public partial class TotpFormView : ContentView, IRecordFormView
{
    // The option lists of the pickers. TotpFormView.LegacyBindings declared them beside an older
    // layout's constructor; that file stays out of the build, so they live here.
    // Picker indexes equal the TotpAlgorithm values, so the names follow the enum's order.
    private static readonly string[] AlgorithmNames = ["SHA-1", "SHA-256", "SHA-512"];
    private static readonly int[] DigitsOptions = [6, 7, 8];
}
