namespace jalsaTix.ViewModels;

/// <summary>
/// Data model for gender picker item
/// </summary>
public class GenderTypeItem
{
	public int Value { get; set; }
	public string Name { get; set; }
	
	public GenderTypeItem(int value, string name)
	{
		Value = value;
		Name = name;
	}
	
	/// <summary>
	/// The picker shows ToString, so only the name appears while Value carries the stored number.
	/// </summary>
	public override string ToString() => Name;
}
