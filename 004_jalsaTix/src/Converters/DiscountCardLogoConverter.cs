/*
 * Turns a bound DiscountCard into an image source string. The result is a Google favicon URL for
 * the store's domain when the card's StoreId resolves to a store that has a domain. In every other
 * case, including non-card values, it is the local discountcard.png.
 */
using Microsoft.Maui.Controls;
using System;
using System.Globalization;
using jalsaTix.ItemDataLib;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services;

namespace jalsaTix.Converters;

/// <summary>
/// Converter for discount card logo - Google Favicons by the recognized store domain, local image fallback
/// </summary>
public class DiscountCardLogoConverter : IValueConverter
{
    /// <summary>
    /// A single StoreRecognitionService is created once with the type and shared by every converter
    /// instance.
    /// </summary>
    private static readonly StoreRecognitionService _storeRecognitionService = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DiscountCard discountCard)
        {
            return GetLogoUrl(discountCard);
        }
        return "discountcard.png";
    }

    private static string GetLogoUrl(DiscountCard discountCard)
    {
        // Try to get store info by ID
        StoreRecognitionService.StoreInfo? storeInfo = null;
        // An empty StoreId skips the lookup. A store that is not found, or a blank domain, also
        // falls back to the local image.
        if (!string.IsNullOrEmpty(discountCard.StoreId))
        {
            storeInfo = _storeRecognitionService.GetStoreById(discountCard.StoreId);
        }

        if (storeInfo != null && !string.IsNullOrWhiteSpace(storeInfo.Domain))
        {
            // sz=128 requests a 128-pixel icon, and the recognised domain is placed directly into
            // the query string.
            return $"https://www.google.com/s2/favicons?sz=128&domain={storeInfo.Domain}";
        }
        return "discountcard.png";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
