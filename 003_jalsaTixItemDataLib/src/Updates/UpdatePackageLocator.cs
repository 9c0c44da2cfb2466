using System;
using System.Text.RegularExpressions;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Связь каталога обновлений и пакетов: пакет — сосед <c>release.json</c> по
/// тому же URL (PRIV-105).
/// </summary>
public static class UpdatePackageLocator
{
    private static readonly Regex InstallerFileNamePattern =
        new(@"\A[A-Za-z0-9][A-Za-z0-9._\-]{0,199}\.msi\z", RegexOptions.CultureInvariant);

    /// <summary>Имя установщика из каталога: ровно файл, без пути и перехода в родительский каталог.</summary>
    public static bool IsValidInstallerFileName(string? fileName)
    {
        // The pattern allows single dots, so ".." is checked separately; a leading dot is already
        // ruled out by the first character class. Names run 5 to 204 characters: up to 200 before
        // ".msi".
        return fileName != null
               && InstallerFileNamePattern.IsMatch(fileName)
               && !fileName.Contains("..", StringComparison.Ordinal);
    }

    /// <summary>UPD-100: строит адрес пакета относительно адреса каталога; схема, хост и порт должны совпадать.</summary>
    public static bool TryResolve(Uri? manifestUri, string? fileName, out Uri? packageUri)
    {
        packageUri = null;
        // A relative manifest URI has no scheme or host to compare, so it is refused.
        if (manifestUri == null || !manifestUri.IsAbsoluteUri || !IsValidInstallerFileName(fileName))
            return false;

        // The name is resolved against the manifest URI, so ".../1.2/release.json" plus "app.msi"
        // gives ".../1.2/app.msi". The scheme, host and port checks make sure the result stays on
        // the manifest's origin.
        if (Uri.TryCreate(manifestUri, fileName, out var candidate) &&
            string.Equals(candidate.Scheme, manifestUri.Scheme, StringComparison.Ordinal) &&
            string.Equals(candidate.Host, manifestUri.Host, StringComparison.OrdinalIgnoreCase) &&
            candidate.Port == manifestUri.Port)
        {
            packageUri = candidate;
            return true;
        }
        return false;
    }
}
