/*
 * Card record model that adds number, holder, expiry, CVC and PIN strings to the shared item base,
 * plus a masked list description and a fixed icon name. Clone builds a fresh instance and fills it
 * through CopyTo with the Id included. CopyTo copies field by field and can leave the target's Id
 * alone.
 */
#pragma warning disable CA1416

using SQLite;
using System;

namespace jalsaTix.ItemDataLib.Models
{
    /// <summary>
    /// CreditCard Model
    /// </summary>
    [Serializable]
    public class CreditCard : BaseItem, ICloneable
    {
        #region Properties - Credit Card specific fields

        /// <summary>
        /// Card number
        /// </summary>
        public string CardNumber { get; set; }

        /// <summary>
        /// Cardholder name
        /// </summary>
        public string CardholderName { get; set; }

        /// <summary>
        /// Expiration date
        /// </summary>
        public string DateCard { get; set; }

        /// <summary>
        /// CVC
        /// </summary>
        public string CVC { get; set; }

        /// <summary>
        /// PIN
        /// </summary>
        public string PIN { get; set; }

        [Ignore]
        public override string Description
        {
            get
            {
                // Only the last 5 characters of the card number with asterisks at the beginning
                if (!string.IsNullOrEmpty(CardNumber))
                {
                    // Example: the 10-character number 1234567890 gives three asterisks plus its
                    // last five characters, ***67890; a 3-character number is shown whole after
                    // the asterisks.
                    if (CardNumber.Length >= 5)
                    {
                        return "***" + CardNumber.Substring(CardNumber.Length - 5);

                    }
                    return "***" + CardNumber;
                }
                // A null or empty number yields an empty description rather than bare asterisks.
                return string.Empty;
            }
        }

        #endregion
        /// <summary>
        /// The icon name is the same for every card, unlike DocumentItem, which picks one per
        /// document type.
        /// </summary>
        [Ignore]
        public override string TypeItem => "creditcard.png";

        #region Public methods

        /// <summary>
        /// Clone an object (Deep copy)
        /// </summary>
        /// <returns>Object</returns>
        public object Clone()
        {
            CreditCard objCard = new CreditCard();
            CopyTo(objCard, true);
            return objCard;
        }

        /// <summary>
        /// Copy to
        /// </summary>
        /// <param name="newItem">New item</param>
        public void CopyTo(CreditCard newItem, bool bFull = true)
        {
            // With bFull false, the target's existing Id is left as it was, and every other listed
            // field is overwritten.
            if (bFull)
                newItem.Id = this.Id;
            // Strings are immutable, so assigning the references gives an independent copy in
            // effect.
            newItem.GUID = this.GUID;
            newItem.CategoryGUID = this.CategoryGUID;
            newItem.Text = this.Text;
            newItem.CardNumber = this.CardNumber;
            newItem.CardholderName = this.CardholderName;
            newItem.DateCard = this.DateCard;
            newItem.CVC = this.CVC;
            newItem.PIN = this.PIN;
            newItem.Note1 = this.Note1;
            newItem.DateCreate = this.DateCreate;
            newItem.DateModify = this.DateModify;
            newItem.Color = this.Color;
            newItem.Flag = this.Flag;
        }
        #endregion Public methods
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public CreditCard()
        {
            // BaseItem fields
            Id = 0;
            // Strings start empty rather than null, so Description takes its empty branch on a
            // fresh card.
            GUID = string.Empty;
            CategoryGUID = string.Empty;
            Text = string.Empty;
            Note1 = string.Empty;
            
            // CreditCard specific fields
            CardNumber = string.Empty;
            CardholderName = string.Empty;
            DateCard = string.Empty;
            CVC = string.Empty;
            PIN = string.Empty;
            
            Color = 0;
            Flag = 0;
        }

        #endregion
    }
}
