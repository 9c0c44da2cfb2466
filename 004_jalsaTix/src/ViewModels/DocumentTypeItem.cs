using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.ViewModels;

/// <summary>
/// Data model for document type picker item
/// </summary>
public class DocumentTypeItem
{
	public DocumentType Type { get; set; }
	public string Name { get; set; }
	
	public DocumentTypeItem(DocumentType type, string name)
	{
		Type = type;
		Name = name;
	}
	
	/// <summary>
	/// The picker shows ToString when no display binding is set, so this returns only the name.
	/// </summary>
	public override string ToString() => Name;
}
