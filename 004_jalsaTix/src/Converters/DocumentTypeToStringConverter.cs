/*
 * Converts a DocumentType value to its localized display name taken from AppResource strings.
 */
using System;
using System.Globalization;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

public class DocumentTypeToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DocumentType documentType)
            return string.Empty;

        // Each listed DocumentType maps to its own AppResource string. An unlisted value, such as
        // an integer cast to the enum, returns an empty string, as does any non-DocumentType
        // input.
        return documentType switch
        {
            DocumentType.Passport => AppResource.DocumentTypePassport,
            DocumentType.ForeignPassport => AppResource.DocumentTypeForeignPassport,
            DocumentType.BirthCertificate => AppResource.DocumentTypeBirthCertificate,
            DocumentType.MilitaryID => AppResource.DocumentTypeMilitaryID,
            DocumentType.SNILS => AppResource.DocumentTypeSNILS,
            DocumentType.INN => AppResource.DocumentTypeINN,
            DocumentType.DriverLicense => AppResource.DocumentTypeDriverLicense,
            DocumentType.Other => AppResource.DocumentTypeOther,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The converter is for display only, so converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
