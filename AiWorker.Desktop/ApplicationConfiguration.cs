/// <summary>
/// Applies WinForms visual styles, the text-rendering default and per-monitor v2 DPI mode once at
/// startup.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
