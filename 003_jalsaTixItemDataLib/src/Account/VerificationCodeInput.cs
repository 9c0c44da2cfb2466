namespace jalsaTix.ItemDataLib.Account
{
    /// <summary>
    /// Код подтверждения из письма, как его ввели или вставили: пробелы и дефисы между цифрами
    /// («123 456», «123-456») снимаются, остаться должны ровно шесть цифр.
    /// </summary>
    public static class VerificationCodeInput
    {
        public const int CodeLength = 6;

        /// <summary><paramref name="code"/> is the six digits on success, empty otherwise.</summary>
        public static bool TryNormalize(string? input, out string code)
        {
            code = string.Empty;
            if (string.IsNullOrEmpty(input))
                return false;

            var digits = new System.Text.StringBuilder(CodeLength);
            foreach (char c in input)
            {
                if (char.IsWhiteSpace(c) || c == '-')
                    continue;
                if (c < '0' || c > '9' || digits.Length == CodeLength)
                    return false;
                digits.Append(c);
            }

            if (digits.Length != CodeLength)
                return false;
            code = digits.ToString();
            return true;
        }
    }
}
