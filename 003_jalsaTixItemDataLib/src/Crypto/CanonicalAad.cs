using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace jalsaTix.ItemDataLib.Crypto;

/// <summary>
/// Канонический AAD: привязывает завёрнутый DEK vault и полезную нагрузку экспорта
/// к маркеру формата и параметрам KDF.
/// </summary>
public static class CanonicalAad
{
    private const string VaultMarker = "iazk-vault-v2";
    private const string ExportMarker = "iazk-export-v1";

    /// <summary>
    /// Содержимое AAD обёртки vault DEK:
    /// <c>marker | vault-id | dek-id | kdf | memory | iterations | parallelism | wrap</c>;
    /// строковые поля — ASCII с однобайтовым префиксом длины, числовые — UInt32 big-endian.
    /// </summary>
    public static byte[] ForVault(string vaultId, string dekId, string kdf, Argon2Parameters parameters, string wrap)
    {
        // Capacity is only a starting size; longer fields let the stream grow.
        using var output = new MemoryStream(121);
        WriteAsciiField(output, VaultMarker);
        WriteAsciiField(output, vaultId);
        WriteAsciiField(output, dekId);
        WriteAsciiField(output, kdf);
        // Field order and width form the byte layout; reordering or resizing changes the AAD and
        // breaks decryption of existing data.
        WriteUInt32BigEndian(output, parameters.MemoryKiB);
        WriteUInt32BigEndian(output, parameters.Iterations);
        WriteUInt32BigEndian(output, parameters.Parallelism);
        WriteAsciiField(output, wrap);
        return output.ToArray();
    }

    /// <summary>
    /// Содержимое AAD полезной нагрузки экспорта:
    /// <c>marker | kdf | memory | iterations | parallelism | cipher</c>;
    /// строковые поля — ASCII с однобайтовым префиксом длины, числовые — UInt32 big-endian.
    /// </summary>
    public static byte[] ForExport(string kdf, Argon2Parameters parameters, string cipher)
    {
        using var output = new MemoryStream(48);
        WriteAsciiField(output, ExportMarker);
        WriteAsciiField(output, kdf);
        WriteUInt32BigEndian(output, parameters.MemoryKiB);
        WriteUInt32BigEndian(output, parameters.Iterations);
        WriteUInt32BigEndian(output, parameters.Parallelism);
        WriteAsciiField(output, cipher);
        return output.ToArray();
    }

    private static void WriteAsciiField(Stream output, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The length prefix is one byte, so 255 is the largest length it can hold.
        if (value.Length > 255)
        {
            throw new ArgumentException("Строка AAD не может быть длиннее 255 байт.", nameof(value));
        }
        foreach (char c in value)
        {
            // Non-ASCII is rejected rather than letting Encoding.ASCII replace it with '?', which
            // would let two strings give the same AAD.
            if (c > 0x7F)
            {
                throw new ArgumentException("Строка AAD должна состоять только из ASCII-символов.", nameof(value));
            }
        }
        byte[] bytes = Encoding.ASCII.GetBytes(value);
        output.WriteByte((byte)bytes.Length);
        output.Write(bytes, 0, bytes.Length);
    }

    private static void WriteUInt32BigEndian(Stream output, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        // Negative ints are written as their two's-complement bit pattern, e.g. -1 becomes FF FF
        // FF FF.
        BinaryPrimitives.WriteUInt32BigEndian(bytes, unchecked((uint)value));
        output.Write(bytes);
    }
}
