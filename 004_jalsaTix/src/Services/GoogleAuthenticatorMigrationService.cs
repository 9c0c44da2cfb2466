using System;
using System.Collections.Generic;

namespace jalsaTix.Services;

/// <summary>
/// Информация об импортируемом TOTP
/// </summary>
public class ImportedTotpEntry {
    public string Issuer { get; set; } = string.Empty;
    public string Account { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty; // Base32 encoded
    public string Algorithm { get; set; } = "SHA1";
    public int Digits { get; set; } = 6;
    public int Period { get; set; } = 30;
    public bool IsSelected { get; set; } = true;
}

/// <summary>
/// Результат парсинга Google Authenticator миграции
/// </summary>
public class MigrationParseResult {
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public List<ImportedTotpEntry> Entries { get; set; } = new();
}

/// <summary>
/// Сервис для импорта TOTP из Google Authenticator
/// </summary>
public static class GoogleAuthenticatorMigrationService {
    /// <summary>
    /// Проверка, является ли строка URI миграции Google Authenticator
    /// </summary>
    public static bool IsMigrationUri(string uri) {
        return !string.IsNullOrEmpty(uri) && 
               uri.StartsWith("otpauth-migration://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Парсинг URI миграции Google Authenticator
    /// Формат: otpauth-migration://offline?data=BASE64DATA
    /// </summary>
    public static MigrationParseResult ParseMigrationUri(string migrationUri) {
        var result = new MigrationParseResult();

        try {
            if (string.IsNullOrEmpty(migrationUri)) {
                result.ErrorMessage = "URI миграции пустой";
                return result;
            }

            // A malformed URI throws UriFormatException, which the outer catch turns into an error
            // message.
            var uri = new Uri(migrationUri);

            // Извлекаем параметр data из query string
            string base64Data = System.Web.HttpUtility.ParseQueryString(uri.Query)["data"] ;
            if (string.IsNullOrEmpty(base64Data)) {
                result.ErrorMessage = "Параметр data не найден в URI миграции";
                result.Success = false;
                return result;
            }

            // Декодируем Base64 с URL-decode
            base64Data = base64Data.Replace('-', '+').Replace('_', '/');
            
            // Добавляем padding если нужно
            int padding = 4 - (base64Data.Length % 4);
            if (padding < 4) {
                base64Data += new string('=', padding);
            }

            byte[] protobufData;
            try {
                protobufData = Convert.FromBase64String(base64Data);
            } catch (FormatException ex) {
                result.ErrorMessage = $"Ошибка декодирования Base64: {ex.Message}";
                return result;
            }

            // Парсим protobuf данные
            var migration = GoogleAuthenticatorMigrationParser.Parse(protobufData);

            // Конвертируем в нашу модель
            foreach (var otp in migration.OtpParametersList) {
                // Пропускаем HOTP (только TOTP)
                if (otp.Type == OtpType.Hotp) continue;

                // The period is always 30 seconds, because the migration entry carries no period
                // value.
                var entry = new ImportedTotpEntry {
                    Issuer = otp.Issuer,
                    Account = otp.Name,
                    Secret = ConvertSecretToBase32(otp.Secret),
                    Algorithm = ConvertAlgorithm(otp.Algorithm),
                    Digits = ConvertDigits(otp.Digits),
                    Period = 30,
                    IsSelected = true
                };

                // Если issuer пустой, пробуем извлечь из имени
                if (string.IsNullOrEmpty(entry.Issuer) && !string.IsNullOrEmpty(entry.Account)) {
                    // "Issuer:account" names are split only when the colon is not the first
                    // character; otherwise the whole name is used as the issuer.
                    int colonIndex = entry.Account.IndexOf(':');
                    if (colonIndex > 0) {
                        entry.Issuer = entry.Account.Substring(0, colonIndex);
                        entry.Account = entry.Account.Substring(colonIndex + 1).Trim();
                    } else {
                        entry.Issuer = entry.Account;
                    }
                }

                result.Entries.Add(entry);
            }

            // Success requires at least one TOTP entry, so a payload holding only HOTP entries
            // counts as a failure.
            result.Success = result.Entries.Count > 0;
            
            if (!result.Success) {
                result.ErrorMessage = "Не найдено TOTP записей в данных миграции";
            }

        } catch (Exception ex) {
            result.ErrorMessage = $"Ошибка парсинга миграции: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Конвертация секрета в Base32 (стандарт для TOTP)
    /// </summary>
    private static string ConvertSecretToBase32(byte[] secret) {
        // An entry with no secret gets an empty string rather than an exception.
        if (secret == null || secret.Length == 0) return string.Empty;
        
        // Используем OtpNet для конвертации
        return OtpNet.Base32Encoding.ToString(secret);
    }

    /// <summary>
    /// Конвертация алгоритма из protobuf в строку
    /// </summary>
    private static string ConvertAlgorithm(OtpAlgorithm algorithm) {
        return algorithm switch {
            OtpAlgorithm.Sha256 => "SHA256",
            OtpAlgorithm.Sha512 => "SHA512",
            OtpAlgorithm.Md5 => "MD5",
            _ => "SHA1"
        };
    }

    /// <summary>
    /// Конвертация количества цифр
    /// </summary>
    private static int ConvertDigits(OtpDigits digits) {
        return digits == OtpDigits.Eight ? 8 : 6;
    }
}
