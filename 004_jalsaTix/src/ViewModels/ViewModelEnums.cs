/*
 * Holds the view-model enums for email auth steps, email code flows, item list states and sort
 * keys.
 */
namespace jalsaTix.ViewModels
{
    public enum EmailAuthStep
    {
        SignIn,
        Register,
        ResetRequest,
        Code
    }

    public enum EmailCodeFlow
    {
        Registration,
        PasswordReset,
        AddEmail
    }

    /// <summary>
    /// Keeps Empty, NoItems and NoResults as separate states.
    /// </summary>
    public enum ItemsListState
    {
        Loading,
        Ready,
        Empty,
        NotReady,
        Unavailable,
        LoadError,
        NoItems,
        NoResults
    }

    public enum SortType
    {
        Date,
        Name,
        DocumentType
    }
}
