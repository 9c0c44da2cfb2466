// Stands in for the Main that the WinUI XAML compiler generates for the app (Program.g.cs): it
// starts the XAML application on this thread and creates the App inside its callback.
// Not compiled into the stub; 002 links it into its own build.
namespace jalsaTix.WinUI;

public static class Program
{
    [global::System.STAThread]
    static void Main(string[] args)
    {
        global::Microsoft.UI.Xaml.Application.Start(p => new App());
    }
}
