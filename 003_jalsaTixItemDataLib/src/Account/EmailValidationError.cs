namespace jalsaTix.ItemDataLib.Account
{
    /// <summary>
    /// Why an e-mail address was refused; None means it was accepted.
    /// </summary>
    public enum EmailValidationError
    {
        None, Empty, TooLong, InvalidFormat
    }
}
