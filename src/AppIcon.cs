/*
 * Loads the form and tray icon from app.ico next to the executable or in its Resources folder. It
 * falls back to the executable's associated icon, then to the stock application icon.
 */
using System.Drawing;

namespace CursordroidBridge;

internal static class AppIcon
{
    /// <summary>
    /// Returns the first candidate that exists and loads. An unreadable file is logged and skipped,
    /// and null means none loaded.
    /// </summary>
    public static Icon? TryLoad()
    {
        foreach (var path in CandidatePaths())
        {
            if (!File.Exists(path))
                continue;
            try
            {
                return new Icon(path);
            }
            catch (Exception ex)
            {
                ManagerLog.Write($"Ignoring unreadable icon {path}: {ex.Message}", "WARN");
            }
        }

        return null;
    }

    /// <summary>Icon for form/tray; never returns null.</summary>
    public static Icon LoadOrDefault()
    {
        try
        {
            // Any exception, including one from ExtractAssociatedIcon, ends in the stock icon.
            return TryLoad() ?? Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    private static IEnumerable<string> CandidatePaths()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "app.ico");
        yield return Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
    }
}
