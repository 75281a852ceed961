/*
 * Sets process-wide Windows Forms defaults (visual styles, GDI+ text rendering off, per-monitor
 * DPI awareness), which take effect only if called before any window is created.
 */
namespace Fenletra.Installer;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
