/*
 * One-time-password entry model that adds issuer, secret, period, digit count and algorithm name
 * to the shared item base. Its icon property turns the issuer into a request to the Google favicon
 * service. It tries, in order, a full URI, two fixed Cyrillic names, a dotted domain name and
 * finally a bare name that GetDomainWithTLD maps or suffixes. Blank issuers and parse failures get
 * a bundled image name instead. Clone and CopyTo copy the listed fields, with the Id optional in
 * CopyTo.
 */
using SQLite;
using System;
using System.Collections.Generic;

namespace jalsaTix.ItemDataLib.Models
{
    /// <summary>
    /// OTP Item Model
    /// </summary>
    [Serializable]
    public class TOTPItem : BaseItem, ICloneable
    {
        #region Properties - Общие поля (могут быть в BaseItem в будущем)

        /// <summary>
        /// TOTP Issuer
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        /// Секретный ключ (Base32)
        /// </summary>
        public string Secret { get; set; }
        
        /// <summary>
        /// Период в секундах (по умолчанию 30)
        /// </summary>
        public int Period { get; set; } = 30;
        
        /// <summary>
        /// Количество цифр (по умолчанию 6)
        /// </summary>
        public int Digits { get; set; } = 6;
        
        /// <summary>
        /// Алгоритм (SHA1, SHA256, SHA512)
        /// </summary>
        public string Algorithm { get; set; } = "SHA1";
        
        #endregion
        
        /// <summary>
        /// The issuer doubles as the list description, and no fallback is applied when it is empty.
        /// </summary>
        [Ignore]
        public override string Description => Issuer;

        [Ignore]
        public override string TypeItem
        {
            get
            {
                // Null, empty or whitespace-only issuers skip all lookups and use the bundled
                // icon.
                if (string.IsNullOrWhiteSpace(Issuer))
                {
                    return ("totp.png");
                }

                // 1. Пробуем получить хост из URI (если пользователь ввел полный URL)
                try
                {
                    var uri = new Uri(Issuer);
                    // Полный URL → извлекаем хост
                    return $"https://www.google.com/s2/favicons?sz=64&domain={uri.Host}";
                }
                catch (UriFormatException)
                {
                    // Не URL - это просто имя issuer (Google, Yandex и т.д.)
                    
                    // 2. Нормализуем: trim, lower case
                    string normalized = Issuer.Trim().ToLowerInvariant();
                    
                    // 3. Специальная обработка для популярных сервисов
                    // Госуслуги
                    if (normalized == "госуслуги" || 
                        normalized == "госуслуги.рф")
                    {
                        // Both accepted spellings are compared after trimming and lowercasing, so
                        // case and surrounding spaces don't matter.
                        return $"https://www.google.com/s2/favicons?sz=64&domain=gosuslugi.ru";
                    }
                    
                    // 4. Если уже есть домен (gmail.com) - используем его
                    if (normalized.Contains("."))
                    {
                        // Это уже домен или имя с точкой
                        // Пробуем распарсить как URI
                        try
                        {
                            // A dotted name gets an https scheme unless it already begins with
                            // http, and then its host is taken. Example: " Example.Org "
                            // normalizes to example.org and yields the host example.org.
                            var uri = new Uri(normalized.StartsWith("http") ? normalized : $"https://{normalized}");
                            return $"https://www.google.com/s2/favicons?sz=64&domain={uri.Host}";
                        }
                        catch
                        {
                            // Не парсится - возвращаем как есть
                            return $"https://www.google.com/s2/favicons?sz=64&domain={normalized}";
                        }
                    }

                    // Для всех остальных - добавляем TLD
                    string domain = GetDomainWithTLD(normalized);
                    // Example: MyBank normalizes to mybank, misses the table, and because it
                    // contains bank and has 6 characters, it becomes mybank.ru.
                    return $"https://www.google.com/s2/favicons?sz=64&domain={domain}";
                }
                catch
                {
                    // This catch covers only exceptions from the first Uri parse other than
                    // UriFormatException; anything thrown inside the name-handling branch
                    // propagates.
                    return ("totp.png");
                }
            }
        }

        /// <summary>
        /// Maps a trimmed, lowercased issuer name to a domain. It tries an exact table match first,
        /// then gives .ru to names with Cyrillic letters or to names under 15 characters that
        /// contain bank, and otherwise gives .com. The table is rebuilt on every call and matched
        /// with the default case-sensitive comparer, which fits because TypeItem lowercases the
        /// name first. Example: cryptoexchange has no Cyrillic letters and no bank, so it becomes
        /// cryptoexchange.com.
        /// </summary>
        private static string GetDomainWithTLD(string issuerName)
        {
            // Словарь известных TLD для популярных сервисов
            var knownTLDs = new Dictionary<string, string>
            {
                // Русские сайты
                { "yandex", "yandex.ru" },
                { "mail.ru", "mail.ru" },
                { "mailru", "mail.ru" },
                { "mail", "mail.ru" },
                { "vk", "vk.com" },
                { "vkontakte", "vk.com" },
                { "tinkoff", "tinkoff.ru" },
                { "sberbank", "sberbank.ru" },
                { "alfabank", "alfabank.ru" },
                { "vtb", "vtb.ru" },
                { "ozon", "ozon.ru" },
                { "wildberries", "wildberries.ru" },
                { "avito", "avito.ru" },
                { "google", "google.com" },
                { "github", "github.com" },
                { "microsoft", "microsoft.com" },
                { "amazon", "amazon.com" },
                { "facebook", "facebook.com" },
                { "twitter", "twitter.com" },
                { "instagram", "instagram.com" },
                { "linkedin", "linkedin.com" },
                { "dropbox", "dropbox.com" },
                { "apple", "apple.com" },
                { "icloud", "icloud.com" },
                { "yahoo", "yahoo.com" },
                { "outlook", "outlook.com" },
                { "live", "live.com" },
                { "hotmail", "hotmail.com" },
                { "gmail", "gmail.com" },
                { "paypal", "paypal.com" },
                { "ebay", "ebay.com" },
                { "netflix", "netflix.com" },
                { "spotify", "spotify.com" },
                { "steam", "steampowered.com" },
                { "discord", "discord.com" },
                { "slack", "slack.com" },
                { "zoom", "zoom.us" },
                { "adobe", "adobe.com" },
                { "nvidia", "nvidia.com" },
                { "amd", "amd.com" },
                { "intel", "intel.com" },
                { "samsung", "samsung.com" },
                { "huawei", "huawei.com" },
                { "xiaomi", "mi.com" },
                { "bbc", "bbc.co.uk" },
                { "wikipedia", "wikipedia.org" },
                { "mozilla", "mozilla.org" },
                { "wordpress", "wordpress.org" },
                { "gosuslugi", "gosuslugi.ru" }  // ← транслит
            };
            
            // Проверяем точное совпадение
            if (knownTLDs.TryGetValue(issuerName, out string result))
                return result;
            
            // Для русских названий - .ru
            if (ContainsCyrillic(issuerName) || (issuerName.Contains("bank") && issuerName.Length < 15))
                return issuerName + ".ru";
            
            // По умолчанию .com
            return issuerName + ".com";
        }

        /// <summary>
        /// Returns true as soon as any character falls in U+0400–U+04FF or U+0500–U+052F; null or
        /// empty text returns false.
        /// </summary>
        public static bool ContainsCyrillic(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            foreach (char c in text)
            {
                if ((c >= '\u0400' && c <= '\u04FF') ||  // Кириллица (основная)
                    (c >= '\u0500' && c <= '\u052F'))     // Кириллица дополнительная
                    return true;
            }
            return false;
        }

        #region Public methods

        /// <summary>
        /// Clone an object (Deep copy)
        /// </summary>
        /// <returns>Object</returns>
        public object Clone()
        {
            // Clone passes true, so the copy carries the same Id as well as the same GUID.
            var objTotp = new TOTPItem();
            CopyTo(objTotp, true);
            return objTotp;
        }

        /// <summary>
        /// Copy to
        /// </summary>
        /// <param name="newItem">New item</param>
        public void CopyTo(TOTPItem newItem, bool bFull = true)
        {
            // With bFull false the target keeps its own Id; all other fields, including Secret,
            // are overwritten.
            if (bFull)
                newItem.Id = this.Id;
            newItem.GUID = this.GUID;
            newItem.CategoryGUID = this.CategoryGUID;
            newItem.Text = this.Text;
            newItem.Issuer = this.Issuer;
            newItem.Secret = this.Secret;
            newItem.Period = this.Period;
            newItem.Digits = this.Digits;
            newItem.Algorithm = this.Algorithm;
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
        public TOTPItem()
        {
            // BaseItem fields
            Id = 0;
            // Strings start empty rather than null, and an empty Issuer makes TypeItem return the
            // bundled icon.
            GUID = string.Empty;
            CategoryGUID = string.Empty;
            Text = string.Empty;
            
            // TOTPItem specific fields
            Issuer = string.Empty;
            Secret = string.Empty;
            // Period, Digits and Algorithm are reset to the same defaults as their initializers,
            // so a new item starts at 30 seconds, 6 digits and SHA1.
            Period = 30;
            Digits = 6;
            Algorithm = "SHA1";
            
            Note1 = string.Empty;
            Color = 0;
            Flag = 0;
        }

        #endregion
    }
}
