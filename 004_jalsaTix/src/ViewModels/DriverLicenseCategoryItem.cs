/*
 * Pairs a licence category code and name with a selection flag that starts false.
 */
namespace jalsaTix.ViewModels;

public class DriverLicenseCategoryItem
{
	public string Code { get; set; }
	public string Name { get; set; }
	
	public bool IsSelected { get; set; }
	
	public DriverLicenseCategoryItem(string code, string name)
	{
		Code = code;
		Name = name;
		IsSelected = false;
	}
	
	/// <summary>
	/// Code "B" with name "Car" displays as "B - Car".
	/// </summary>
	public override string ToString() => $"{Code} - {Name}";
}
