/*
 * Shows a popup where the user picks a document type from a grid of tiles. Each tile's click
 * handler passes a fixed DocumentType to SelectDocumentType. When
 * Features.IsAvailableNewDocuments() returns true, that method stores the choice, raises
 * DocumentTypeSelected and closes the popup. Otherwise, it clears the choice and closes without
 * raising the event, as Cancel does. On non-compact layouts, the constructor rearranges the tiles
 * into four columns.
 */
using jalsaTix.Resources;
using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services;
using jalsaTix.Services.Layout;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Views.Popups;

/// <summary>
/// Всплывающий диалог выбора типа документа.
/// </summary>
public partial class DocumentTypeSelectionPopup : Popup
{
    /// <summary>
    /// Событие выбора типа
    /// </summary>
    public event EventHandler<DocumentType>? DocumentTypeSelected;

    /// <summary>
    /// Выбранный тип документа
    /// </summary>
    public DocumentType? SelectedDocumentType { get; private set; }

    public DocumentTypeSelectionPopup()
    {
        InitializeComponent();

        // ArrangeTiles reads TypesGrid's children, so it must run after InitializeComponent. In
        // compact layout, the grid keeps the arrangement set in XAML.
        if (!AdaptiveLayoutService.Current.CurrentLayout.IsCompact)
        {
            ArrangeTiles(4);
        }
    }

    /// <summary>
    /// Метод для адаптивного размещения плиток выбора типа документа.
    /// </summary>
    private void ArrangeTiles(int columns)
    {
        // Конфигурация сетки
        var rows = (TypesGrid.Children.Count + columns - 1) / columns;
        // The row count above is ceiling division: 9 tiles in 4 columns gives (9+3)/4 = 3 rows,
        // the last holding one tile. Both definition lists are cleared so the XAML ones are
        // replaced, not extended.
        TypesGrid.ColumnDefinitions.Clear();
        for (var c = 0; c < columns; c++)
        {
            TypesGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        TypesGrid.RowDefinitions.Clear();
        for (var r = 0; r < rows; r++)
        {
            TypesGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        // Распределение плиток
        for (var i = 0; i < TypesGrid.Children.Count; i++)
        {
            var child = TypesGrid.Children[i];
            // Tiles fill row by row in child order: with 4 columns, the tile at index 5 goes to
            // row 1, column 1.
            Grid.SetRow((BindableObject)child, i / columns);
            Grid.SetColumn((BindableObject)child, i % columns);
        }
    }

    private void OnPassportClicked(object? sender, EventArgs e)
    {
        SelectDocumentType(DocumentType.Passport);
    }

    private void OnForeignPassportClicked(object? sender, EventArgs e)
    {
        SelectDocumentType(DocumentType.ForeignPassport);
    }

    private void OnDriverLicenseClicked(object? sender, EventArgs e)
    {
        SelectDocumentType(DocumentType.DriverLicense);
    }

    private void OnMilitaryIDClicked(object? sender, EventArgs e)
    {
        SelectDocumentType(DocumentType.MilitaryID);
    }

    private void OnSNILSClicked(object? sender, EventArgs e)
    {
        SelectDocumentType(DocumentType.SNILS);
    }

    private void OnINNClicked(object? sender, EventArgs e)
    {
        SelectDocumentType(DocumentType.INN);
    }

    private void OnBirthCertificateClicked(object? sender, EventArgs e)
    {
        SelectDocumentType(DocumentType.BirthCertificate);
    }

    private void OnOtherClicked(object? sender, EventArgs e)
    {
        SelectDocumentType(DocumentType.Other);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        // Clearing the choice lets a caller reading SelectedDocumentType after close tell cancel
        // from selection.
        SelectedDocumentType = null;
        await CloseAsync();
    }

    private async void SelectDocumentType(DocumentType documentType)
    {
        // Проверяем доступность функции для новых документов
        if (!Features.IsAvailableNewDocuments())
        {
            SelectedDocumentType = null;
            await CloseAsync();
            return;
        }

        // The property is set before the event fires, so handlers that read it see the new value.
        SelectedDocumentType = documentType;
        DocumentTypeSelected?.Invoke(this, documentType);
        await CloseAsync();
    }
}
