/*
 * Builds the form view model for a new record of a given type in a given section, and TOTP form
 * models for creating or editing an entry that also carry the existing accounts.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;

using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;

namespace jalsaTix.Services.Forms
{
	/// <summary>
	/// Фабрика новых ViewModel записей.
	/// </summary>
	public static class NewRecordViewModelFactory
	{
		public static IFormViewModel Create(RecordType type, Category section, Nullable<DocumentType> documentType)
		{
			switch (type)
			{
				case RecordType.Password:
					return new ItemDetailViewModel(section);

				case RecordType.CreditCard:
					return new CreditCardDetailViewModel(section);

				case RecordType.Document:
					DocumentDetailViewModel document = new DocumentDetailViewModel(section);
					// A null document type falls back to the enum's default value.
					document.Item.DocumentType = documentType ?? default(DocumentType);
					return document;

				case RecordType.DiscountCard:
					return new DiscountCardDetailViewModel(section);

				case RecordType.Totp:
					// A new TOTP entry from this path gets no list of existing accounts.
					return CreateTotp(null);

				default:
					// Any record type without a branch here throws.
					throw new ArgumentOutOfRangeException(
						nameof(type), type, "Неизвестный тип записи.");
			}
		}
		public static TotpFormViewModel CreateTotp(IEnumerable<TotpRowViewModel> rows)
		{
			// Each row becomes an ExistingTotpAccount, with a null secret replaced by an empty
			// string; null rows give null.
			return new TotpFormViewModel(rows?.Select(
																				r => new ExistingTotpAccount(
																					r.Guid, r.Issuer, r.Account, r.Item.Secret ?? string.Empty)));
		}
		public static TotpFormViewModel CreateTotpEdit(TOTPItem clone, IEnumerable<TotpRowViewModel> rows)
		{
			return new TotpFormViewModel(
				clone,
				rows?.Select(r =>
					new ExistingTotpAccount(
						r.Guid,
						r.Issuer,
						r.Account,
						r.Item.Secret ?? string.Empty)));
		}
	}
}
