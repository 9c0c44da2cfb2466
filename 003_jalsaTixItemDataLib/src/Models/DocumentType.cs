namespace jalsaTix.ItemDataLib.Models
{
	/// <summary>
	/// Document kinds; the first value is the default.
	/// </summary>
	public enum DocumentType
	{
        Passport,           // Загранпаспорт (по умолчанию)
        ForeignPassport,    // Иностранный загранпаспорт
        DriverLicense,      // Водительское удостоверение
        MilitaryID,         // Военный билет
        SNILS,              // СНИЛС
        INN,                // ИНН
        BirthCertificate,   // Свидетельство о рождении

        /// <summary>
        /// Set to 99 so new standard types can take the values before it without shifting Other.
        /// </summary>
        Other = 99          // Произвольный документ, пользователь сам задаёт название последующими полями
    }
}
