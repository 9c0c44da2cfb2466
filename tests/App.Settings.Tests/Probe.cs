using jalsaTix.ViewModels;
using jalsaTix.Views.Popups;
using Xunit;
using Xunit.Abstractions;
namespace App.Settings.Tests;
[Collection("app")]
public class Probe(ITestOutputHelper o)
{
    [Fact]
    public void MakePopup()
    {
        try { var p = new PopupExport(BaseViewModel.SharedDataStore); o.WriteLine("ok " + p); }
        catch (Exception e) { o.WriteLine(e.ToString()); }
        try { var p = new PopupImportData(BaseViewModel.SharedDataStore, "x.json", [1]); o.WriteLine("ok " + p); }
        catch (Exception e) { o.WriteLine(e.ToString()); }
    }
}
