using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace jalsaTix.Services;

/// <summary>
/// The built-in catalogue of well-known stores (stores.json, embedded) and the matching of a
/// discount card to one of them, by issuer name or by the shape of its number.
/// </summary>
public class StoreRecognitionService
{
    /// <summary>Logical name of the embedded catalogue.</summary>
    public const string CatalogueResourceName = "jalsaTix.Services.StoreRecognition.stores.json";

    private static readonly Lazy<List<StoreInfo>> s_stores = new(LoadCatalogue);

    /// <summary>One number format a store's cards use.</summary>
    public sealed class BarcodePattern
    {
        /// <summary>Symbology name as BarcodeService reads it (EAN13, CODE128, ...).</summary>
        [JsonPropertyName("symbology")]
        public string Symbology { get; set; } = string.Empty;

        /// <summary>Regular expression the card number (digits only, no spaces) must match.</summary>
        [JsonPropertyName("pattern")]
        public string Pattern { get; set; } = string.Empty;

        public bool Matches(string cardNumber, string? symbology) =>
            (string.IsNullOrEmpty(symbology) || SameSymbology(symbology, Symbology))
            && Regex.IsMatch(cardNumber, Pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    public sealed class StoreInfo : ICloneable
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("domain")]
        public string Domain { get; set; } = string.Empty;

        [JsonPropertyName("country")]
        public string Country { get; set; } = string.Empty;

        /// <summary>Brand colour as #RRGGBB.</summary>
        [JsonPropertyName("color")]
        public string ColorHex { get; set; } = "#FFFFFF";

        [JsonIgnore]
        public Color Color => Color.FromArgb(ColorHex);

        /// <summary>Other spellings of the name (Latin, short forms) an issuer may carry.</summary>
        [JsonPropertyName("aliases")]
        public List<string> Aliases { get; set; } = new();

        [JsonPropertyName("barcodePatterns")]
        public List<BarcodePattern> BarcodePatterns { get; set; } = new();

        public object Clone()
        {
            var copy = (StoreInfo)MemberwiseClone();
            copy.Aliases = new List<string>(Aliases);
            copy.BarcodePatterns = BarcodePatterns
                .Select(p => new BarcodePattern { Symbology = p.Symbology, Pattern = p.Pattern })
                .ToList();
            return copy;
        }
    }

    /// <param name="Store">The recognised store.</param>
    /// <param name="DetectedSymbology">
    /// The symbology of the store's format the number matches, when the card had none; else null.
    /// </param>
    public sealed record StoreRecognitionResult(StoreInfo Store, string? DetectedSymbology);

    public StoreInfo? GetStoreById(string storeId) =>
        s_stores.Value.FirstOrDefault(s => string.Equals(s.Id, storeId, StringComparison.OrdinalIgnoreCase));

    public List<StoreInfo> GetAllStores() => new(s_stores.Value);

    /// <summary>
    /// A store whose name or alias the issuer name carries wins; otherwise the number decides,
    /// but only when exactly one store's formats fit it. Null when nothing is recognised.
    /// </summary>
    public Task<StoreRecognitionResult?> RecognizeStoreAsync(string? cardNumber, string? symbology, string? issuerName)
    {
        string number = new string((cardNumber ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        StoreInfo? store = FindByName(issuerName);
        if (store is null && number.Length > 0)
        {
            var byNumber = s_stores.Value
                .Where(s => s.BarcodePatterns.Any(p => p.Matches(number, symbology)))
                .Take(2)
                .ToList();
            if (byNumber.Count == 1)
                store = byNumber[0];
        }

        if (store is null)
            return Task.FromResult<StoreRecognitionResult?>(null);

        string? detected = string.IsNullOrEmpty(symbology) && number.Length > 0
            ? store.BarcodePatterns.FirstOrDefault(p => p.Matches(number, null))?.Symbology
            : null;
        return Task.FromResult<StoreRecognitionResult?>(new StoreRecognitionResult(store, detected));
    }

    private static StoreInfo? FindByName(string? issuerName)
    {
        string issuer = Normalize(issuerName);
        if (issuer.Length == 0)
            return null;

        // An exact name first, then a name contained in the issuer text ("Карта Магнит").
        return s_stores.Value.FirstOrDefault(s => Names(s).Any(n => n == issuer))
            ?? s_stores.Value.FirstOrDefault(s => Names(s).Any(n => n.Length >= 3 && ContainsWord(issuer, n)));
    }

    private static IEnumerable<string> Names(StoreInfo store) =>
        store.Aliases.Prepend(store.Name).Select(Normalize).Where(n => n.Length > 0);

    private static bool ContainsWord(string text, string word) =>
        (" " + text + " ").Contains(" " + word + " ", StringComparison.Ordinal);

    /// <summary>Lower case, ё as е, letters and digits only, single spaces between words.</summary>
    private static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var sb = new StringBuilder(text.Length);
        foreach (char c in text.ToLower(CultureInfo.InvariantCulture).Replace('ё', 'е'))
        {
            if (char.IsLetterOrDigit(c))
                sb.Append(c);
            else if (c is '\'' or '’')
                continue;
            else if (sb.Length > 0 && sb[^1] != ' ')
                sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    private static bool SameSymbology(string a, string b) =>
        string.Equals(a.Replace("_", string.Empty), b.Replace("_", string.Empty), StringComparison.OrdinalIgnoreCase);

    private static List<StoreInfo> LoadCatalogue()
    {
        using Stream? stream = typeof(StoreRecognitionService).Assembly.GetManifestResourceStream(CatalogueResourceName);
        if (stream is null)
            throw new InvalidOperationException($"Embedded store catalogue '{CatalogueResourceName}' is missing.");
        return JsonSerializer.Deserialize<List<StoreInfo>>(stream) ?? new List<StoreInfo>();
    }
}
