namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// What the .NET Windows Forms template generates for the program's start: visual styles and the
/// GDI+ text rendering default. Must run before the first window is created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
