using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Конвертер байтового массива фотографии карты в ImageSource
/// </summary>
public class CardPhotoToImageSourceConverter : IValueConverter
{
    private static readonly ConditionalWeakTable<byte[], WeakReference<ImageSource>> _cache = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, non-byte values and empty arrays give no image.
        if (value is not byte[] imageData || imageData.Length == 0)
            return null;

        // ImageSource кэшируется по ссылке на byte[] карты.
        // ConditionalWeakTable и WeakReference не продлевают жизнь массивов и источников.
        if (_cache.TryGetValue(imageData, out var reference) && reference.TryGetTarget(out var cached))
            return cached;

        // The factory opens a new MemoryStream over the same array on each call, so the image can
        // be loaded more than once.
        var source = ImageSource.FromStream(() => new MemoryStream(imageData));
        // AddOrUpdate also replaces an entry whose ImageSource has already been collected.
        _cache.AddOrUpdate(imageData, new WeakReference<ImageSource>(source));
        return source;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
