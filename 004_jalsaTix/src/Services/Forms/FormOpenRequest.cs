using System.Collections.Generic;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.Controls;

namespace jalsaTix.Services.Forms;

/// <summary>
/// All inputs one <see cref="IFormSessionManager.OpenAsync"/> call needs.
/// Not every field is meaningful for every kind.
/// </summary>
/// <param name="Kind">What to open.</param>
/// <param name="RecordType">
/// The record type to open for <see cref="FormKind.Record"/>.
/// </param>
/// <param name="Section">
/// The Section profile to browse against, or null.
/// </param>
/// <param name="Record">
/// The persisted record to edit, or null for a new one.
/// </param>
/// <param name="Origin">
/// How the user asked to open this form.
/// </param>
/// <param name="Presenter">How this form is shown.</param>
/// <param name="Host">Page whose Navigation the presenter uses.</param>
/// <param name="Prefill">
/// Optional initial text per property, keyed by property name.
/// </param>
/// <param name="DocumentType">Optional document type, or null.</param>
public sealed record FormOpenRequest(
    FormKind Kind,
    RecordType? RecordType,
    Category? Section,
    BaseItem? Record,
    FormOrigin Origin,
    IFormPresenter Presenter,
    Page Host,
    IReadOnlyDictionary<string, string>? Prefill = null,
    DocumentType? DocumentType = null);
