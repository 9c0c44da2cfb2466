namespace jalsaTix.ItemDataLib.Account
{
    /// <summary>
    /// Адрес, на который ушёл код, для показа на экране: видны первая буква имени и домен.
    /// </summary>
    public static class EmailMasking
    {
        private const string Dots = "•••";

        /// <summary>
        /// "user@example.com" gives "u•••@example.com". Text without a local part before '@' is shown
        /// as the mask alone; null or empty gives an empty string.
        /// </summary>
        public static string Mask(string? email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return string.Empty;

            string address = email.Trim();
            int at = address.LastIndexOf('@');
            if (at <= 0)
                return Dots;

            return address[0] + Dots + address[at..];
        }
    }
}
