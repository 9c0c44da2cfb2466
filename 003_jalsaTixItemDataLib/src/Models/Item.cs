/*
 * Holds a login record that adds a website, email, password and password-change date to the base
 * record. Description and TypeItem are computed from WebSite and Email and are not stored.
 * IsPasswordExpired becomes a settable value here instead of the base's fixed false, but stays
 * unmapped for storage. Clone builds a new Item through CopyTo, so both copy the same fields.
 */
using System;
using SQLite;

namespace jalsaTix.ItemDataLib.Models
{
    [Serializable]
    public class Item : BaseItem, System.ICloneable 
    {
        public string? WebSite { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        public DateTime DatePasswordModify { get; set; }

        [Ignore]
        public override string Description
        {
            get
            {
                // WebSite wins over Email; if both are null or empty, the result is empty.
                if (!string.IsNullOrEmpty(WebSite))
                    return WebSite;
                if (!string.IsNullOrEmpty(Email))
                    return Email;
                return string.Empty;
            }
        }

        [Ignore]
        public override bool IsPasswordExpired { get; set; } = false;

        /// <summary>
        /// Тип записи
        /// </summary>
        [Ignore]
        public override string TypeItem
        {
            get
            {
                if (string.IsNullOrWhiteSpace(WebSite))
                    return string.Empty;
                try
                {
                    var fullUri = new Uri(WebSite);
                    return $"https://www.google.com/s2/favicons?sz=64&domain={fullUri.Host}";
                }
                catch (UriFormatException)
                {
                    if (WebSite!.IndexOf("http:") > 0 || WebSite!.IndexOf("https:") > 0 )
                        return string.Empty;
                    try
                    {
                        var fullUri = new Uri($"https://{WebSite}");
                        return $"https://www.google.com/s2/favicons?sz=64&domain={fullUri.Host}";
                    }
                    catch { }
                    return string.Empty;
                }
                catch { }
                return string.Empty;
            }
        }

        [Ignore]
        public override bool IsMoving { get => true; }

        public object Clone()
        {
            var newItem = new Item();
            CopyTo(newItem);
            return newItem;
        }

        /// <summary>
        /// With bFull false the target keeps its own Id, while GUID and every other copied field is
        /// overwritten. IsLocked is not copied.
        /// </summary>
        public void CopyTo(Item newItem, bool bFull = true)
        {
            if (bFull)
                newItem.Id = this.Id;
            newItem.GUID = this.GUID;
            newItem.CategoryGUID = this.CategoryGUID;
            newItem.Text = this.Text;
            newItem.WebSite = this.WebSite;
            newItem.Email = this.Email;
            newItem.Password = this.Password;
            newItem.Note1 = this.Note1;
            newItem.DateCreate = this.DateCreate;
            newItem.DateModify = this.DateModify;  
            newItem.DatePasswordModify = this.DatePasswordModify;
            newItem.IsPasswordExpired = this.IsPasswordExpired;
            newItem.Color = this.Color;
            newItem.Flag = this.Flag;
        }

        public Item()
        {
            // The nullable strings start empty rather than null, and the DateTime fields stay at
            // their default.
            Id = 0;
            GUID = string.Empty;
            CategoryGUID = string.Empty;
            Text = string.Empty;
            Note1 = string.Empty;            
            IsPasswordExpired = false;
            WebSite = string.Empty;
            Email = string.Empty;
            Password = string.Empty;
            Color = 0;
            Flag = 0;
        }
    }
}
