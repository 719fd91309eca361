namespace MythrilInstaller;

/// <summary>
/// On net48 nothing generates this class, so it is written here with the two calls it stands for.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
