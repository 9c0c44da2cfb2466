/*
 * Decodes the protobuf payload of a Google Authenticator migration export by hand, without
 * generated protobuf classes. Parse walks the top-level message tag by tag; the low three bits of
 * each tag are the wire type and the rest are the field number. Each embedded OTP message is
 * copied out and decoded by ParseOtpParameters with the same loop. The readers share a position
 * passed by ref, which is how they hand their progress back to the calling loop. Fields not
 * handled by a case go to SkipField.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace jalsaTix.Services;

/// <summary>
/// Структура Google Authenticator миграции
/// </summary>
public class GoogleAuthenticatorMigration {
    public int Version { get; set; }
    public int BatchSize { get; set; }
    public int BatchIndex { get; set; }
    public int BatchId { get; set; }
    public List<OtpParameters> OtpParametersList { get; set; } = new();
}

/// <summary>
/// Параметры одного OTP из Google Authenticator
/// </summary>
public class OtpParameters {
    public byte[] Secret { get; set; } = Array.Empty<byte>();
    public string Name { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public OtpAlgorithm Algorithm { get; set; } = OtpAlgorithm.Sha1;
    public OtpDigits Digits { get; set; } = OtpDigits.Six;
    public OtpType Type { get; set; } = OtpType.Totp;
    public long Counter { get; set; } // Для HOTP
}

/// <summary>
/// Парсер Google Authenticator миграции (protobuf формат)
/// </summary>
public static class GoogleAuthenticatorMigrationParser {
    /// <summary>
    /// Парсинг данных миграции в формате protobuf
    /// </summary>
    public static GoogleAuthenticatorMigration Parse(byte[] data) {
        var result = new GoogleAuthenticatorMigration();
        int position = 0;

        while (position < data.Length) {
            // Tag example: byte 0x0A is 10, which gives field 1 (10 >> 3) and wire type 2 (10 &
            // 7), meaning a length-delimited embedded OTP message.
            int tag = ReadVarint(data, ref position);
            int fieldNumber = tag >> 3;
            int wireType = tag & 0x7;

            switch (fieldNumber) {
                case 1: // otp_parameters (repeated)
                    if (wireType == 2) { // LENGTH_DELIMITED
                        // The length prefix counts the bytes that follow it. The slice is copied
                        // into its own array so ParseOtpParameters can decode it with a position
                        // starting at zero, and the outer position then jumps past it.
                        int length = ReadVarint(data, ref position);
                        byte[] otpData = new byte[length];
                        Array.Copy(data, position, otpData, 0, length);
                        position += length;
                        
                        var otpParams = ParseOtpParameters(otpData);
                        result.OtpParametersList.Add(otpParams);
                    }
                    break;
                case 2: // version
                    // The scalar header fields are read as varints without checking their wire
                    // type.
                    result.Version = ReadVarint(data, ref position);
                    break;
                case 3: // batch_size
                    result.BatchSize = ReadVarint(data, ref position);
                    break;
                case 4: // batch_index
                    result.BatchIndex = ReadVarint(data, ref position);
                    break;
                case 5: // batch_id
                    result.BatchId = ReadVarint(data, ref position);
                    break;
                default:
                    SkipField(data, ref position, wireType);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Парсинг одного OTP параметра
    /// </summary>
    private static OtpParameters ParseOtpParameters(byte[] data) {
        var result = new OtpParameters();
        int position = 0;

        while (position < data.Length) {
            int tag = ReadVarint(data, ref position);
            int fieldNumber = tag >> 3;
            int wireType = tag & 0x7;

            switch (fieldNumber) {
                case 1: // secret
                    if (wireType == 2) {
                        int length = ReadVarint(data, ref position);
                        result.Secret = new byte[length];
                        Array.Copy(data, position, result.Secret, 0, length);
                        position += length;
                    }
                    break;
                case 2: // name
                    if (wireType == 2) {
                        int length = ReadVarint(data, ref position);
                        // Name bytes are decoded as UTF-8 straight from the buffer, and position
                        // then skips the same number of bytes.
                        result.Name = Encoding.UTF8.GetString(data, position, length);
                        position += length;
                    }
                    break;
                case 3: // issuer
                    if (wireType == 2) {
                        int length = ReadVarint(data, ref position);
                        result.Issuer = Encoding.UTF8.GetString(data, position, length);
                        position += length;
                    }
                    break;
                case 4: // algorithm
                    // The varint is cast straight to the enum, so a value with no named member
                    // keeps its number. ConvertAlgorithm later maps any unnamed value to SHA1.
                    result.Algorithm = (OtpAlgorithm)ReadVarint(data, ref position);
                    break;
                case 5: // digits
                    result.Digits = (OtpDigits)ReadVarint(data, ref position);
                    break;
                case 6: // type
                    result.Type = (OtpType)ReadVarint(data, ref position);
                    break;
                case 7: // counter
                    // The counter uses the 64-bit reader, so values above int range are kept.
                    result.Counter = ReadVarint64(data, ref position);
                    break;
                default:
                    SkipField(data, ref position, wireType);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Чтение varint (основной формат protobuf)
    /// </summary>
    private static int ReadVarint(byte[] data, ref int position) {
        // Each byte contributes its low seven bits, least significant group first, and a set high
        // bit means another byte follows. Example: bytes 0x96 0x01 give 0x16 | (0x01 << 7) = 22 +
        // 128 = 150.
        int result = 0;
        int shift = 0;
        
        // Stops at the end of the buffer even if no terminating byte was seen, and returns the
        // bits gathered so far.
        while (position < data.Length) {
            byte b = data[position++];
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
        }
        
        return result;
    }

    /// <summary>
    /// Чтение varint64 для больших чисел
    /// </summary>
    private static long ReadVarint64(byte[] data, ref int position) {
        long result = 0;
        int shift = 0;
        
        while (position < data.Length) {
            byte b = data[position++];
            // The cast to long comes before the shift, so bits shifted by 32 or more are kept in
            // the 64-bit result.
            result |= (long)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
        }
        
        return result;
    }

    /// <summary>
    /// Пропуск неизвестного поля
    /// </summary>
    private static void SkipField(byte[] data, ref int position, int wireType) {
        // Wire types 1 and 5 are fixed 8-byte and 4-byte values, so position jumps by their width.
        // Type 2 reads its length prefix and skips that many bytes.
        switch (wireType) {
            case 0: // varint
                ReadVarint(data, ref position);
                break;
            case 1: // 64-bit
                position += 8;
                break;
            case 2: // length-delimited
                int length = ReadVarint(data, ref position);
                position += length;
                break;
            case 5: // 32-bit
                position += 4;
                break;
        }
    }
}
