using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Fenletra;

/// <summary>
/// Points the current user's WinINET proxy at the local proxy and puts the user's own settings back afterwards.
/// The previous values are kept in the registry, not in memory, so a run that ended without Restore (a crash, a
/// hard kill) can still be undone at the next start.
/// </summary>
internal static class SystemProxy
{
    private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string BackupKey = @"Software\fenletra\SystemProxyBackup";
    private static readonly string[] Names = { "ProxyEnable", "ProxyServer", "ProxyOverride" };

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    /// <summary>Throws when the settings can't be written; the caller logs it.</summary>
    public static void Enable(int port, bool bypassLocal)
    {
        using var settings = Registry.CurrentUser.CreateSubKey(SettingsKey);
        // Only the first Enable saves, so a second one never records our own proxy as the user's.
        using var existing = Registry.CurrentUser.OpenSubKey(BackupKey);
        if (existing == null)
        {
            using var backup = Registry.CurrentUser.CreateSubKey(BackupKey);
            // The marker keeps the key even when the user had none of the values set.
            backup.SetValue("Saved", 1, RegistryValueKind.DWord);
            foreach (var name in Names)
                if (settings.GetValue(name) is { } value) backup.SetValue(name, value, settings.GetValueKind(name));
        }
        settings.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        settings.SetValue("ProxyServer", "127.0.0.1:" + port);
        if (bypassLocal) settings.SetValue("ProxyOverride", "<local>");
        else settings.DeleteValue("ProxyOverride", throwOnMissingValue: false);
        Notify();
    }

    /// <summary>Puts back what Enable found; without a saved copy there is nothing of ours to undo.</summary>
    public static void Restore()
    {
        try
        {
            using var backup = Registry.CurrentUser.OpenSubKey(BackupKey);
            if (backup == null) return;
            using (var settings = Registry.CurrentUser.CreateSubKey(SettingsKey))
                foreach (var name in Names)
                {
                    if (backup.GetValue(name) is { } value) settings.SetValue(name, value, backup.GetValueKind(name));
                    else settings.DeleteValue(name, throwOnMissingValue: false);
                }
            backup.Close();
            Registry.CurrentUser.DeleteSubKeyTree(BackupKey, throwOnMissingSubKey: false);
            Notify();
        }
        catch { }
    }

    /// <summary>No proxy runs yet at start, so a saved copy means the last run never restored.</summary>
    public static void RecoverIfStale() => Restore();

    private static void Notify()
    {
        try
        {
            InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0); // SETTINGS_CHANGED
            InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0); // REFRESH
        }
        catch { }
    }
}
