/*
 * Appends timestamped, level-tagged lines to the log file and reads back its newest lines. Both
 * paths create the log directory first and share one lock.
 */
namespace CursordroidBridge;

internal static class ManagerLog
{
    private static readonly object Gate = new();

    public static void EnsureLogDir() => Directory.CreateDirectory(AppPaths.LogDir);

    public static string Write(string message, string level = "INFO")
    {
        EnsureLogDir();
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
        lock (Gate)
        {
            File.AppendAllText(AppPaths.LogFile, line + Environment.NewLine);
        }
        return line;
    }

    public static string[] GetTail(int lines = 80)
    {
        EnsureLogDir();
        if (!File.Exists(AppPaths.LogFile))
            return Array.Empty<string>();

        lock (Gate)
        {
            // ReadAllLines loads the whole file, and TakeLast keeps only the newest lines, e.g. 60
            // for the dashboard.
            return File.ReadAllLines(AppPaths.LogFile).TakeLast(lines).ToArray();
        }
    }
}
