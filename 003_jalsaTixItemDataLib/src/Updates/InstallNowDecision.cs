/*
 * Install-now decisions: two confirmation prompts, wait for an operation, or proceed.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum InstallNowDecision
    {
        AskConfirmationPayment, AskConfirmationUnsaved, WaitForOperation, Proceed
    }
}
