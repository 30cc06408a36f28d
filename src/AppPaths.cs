/*
 * Computes fixed ports, URLs and file locations once, when the class is first used. ManagerDir is
 * resolved first, and the repo root, bridge folder, start-all script, install root and uninstaller
 * paths all derive from it. Static initializers run top to bottom, so these properties must keep
 * their declared order. Logs live in the user's local application data folder, whatever the
 * install location.
 */
namespace CursordroidBridge;

internal static class AppPaths
{
    public const string AppDisplayName = "Cursordroid Bridge";
    public const int CdpPort = 9333;
    public const int BridgePort = 3847;

    public static string CdpUrl => $"http://127.0.0.1:{CdpPort}";
    public static string BridgeUrl => $"http://127.0.0.1:{BridgePort}";

    /// <summary>Nearest ancestor folder named pc-manager; otherwise the executable's folder.</summary>
    public static string ManagerDir { get; } = ResolveManagerDir();

    /// <summary>
    /// Must follow ManagerDir, because ResolveRepoRoot reads it; any earlier and it would see null.
    /// </summary>
    public static string RepoRoot { get; } = ResolveRepoRoot();
    public static string BridgeDir { get; } = Path.Combine(RepoRoot, "desktop-bridge");
    public static string StartAllScript { get; } = ResolveStartAllScript();

    public static string LogDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Curzordroid");

    public static string LogFile { get; } = Path.Combine(LogDir, "manager.log");
    public static string BridgeLogFile { get; } = Path.Combine(LogDir, "bridge.log");

    /// <summary>Install root (parent of pc-manager).</summary>
    public static string InstallRoot { get; } = Path.GetFullPath(Path.Combine(ManagerDir, ".."));

    public static string UninstallLauncherPath { get; } = Path.Combine(InstallRoot, "CursordroidBridge-Uninstall.exe");
    public static string UninstallScriptPath { get; } = Path.Combine(ManagerDir, "installer", "Uninstall-CursordroidBridge.ps1");

    /// <summary>
    /// Searches only the top level of the install root and returns the alphabetically first match
    /// (unins000.exe before unins001.exe). Returns null if there is no match or no folder.
    /// </summary>
    public static string? FindInnoUninstaller()
    {
        if (!Directory.Exists(InstallRoot))
            return null;

        return Directory.EnumerateFiles(InstallRoot, "unins*.exe", SearchOption.TopDirectoryOnly)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Walks up from the executable's folder and returns the first folder named pc-manager;
    /// C:\App\pc-manager\bin\Release yields C:\App\pc-manager.
    /// </summary>
    private static string ResolveManagerDir()
    {
        var baseDir = NormalizeDir(AppContext.BaseDirectory);
        // GetDirectoryName returns null at the root, which ends the walk.
        for (var current = baseDir; current != null; current = Path.GetDirectoryName(current))
        {
            if (IsPcManagerDir(current))
                return current;
        }

        return baseDir;
    }

    /// <summary>
    /// Prefers ManagerDir's parent when it holds scripts\start-all.ps1, then the nearest ancestor
    /// including ManagerDir itself, and otherwise falls back to the parent anyway.
    /// </summary>
    private static string ResolveRepoRoot()
    {
        var parent = Path.GetFullPath(Path.Combine(ManagerDir, ".."));
        if (HasStartAllScript(parent))
            return parent;

        // Walk up to the folder that contains scripts\start-all.ps1
        for (var current = ManagerDir; current != null; current = Path.GetDirectoryName(current))
        {
            if (HasStartAllScript(current))
                return current;
        }

        return parent;
    }

    private static string ResolveStartAllScript()
    {
        foreach (var candidate in EnumerateStartAllCandidates())
        {
            if (File.Exists(candidate))
                return candidate;
        }

        // The fallback may not exist; StartAllServices checks for it and throws.
        return Path.Combine(RepoRoot, "scripts", "start-all.ps1");
    }

    /// <summary>
    /// Yields distinct candidates in priority order. seen drops repeats, such as the parent's
    /// script path, which is also produced during the upward walk.
    /// </summary>
    private static IEnumerable<string> EnumerateStartAllCandidates()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in new[]
                 {
                     Path.Combine(RepoRoot, "scripts", "start-all.ps1"),
                     Path.Combine(Path.GetFullPath(Path.Combine(ManagerDir, "..")), "scripts", "start-all.ps1")
                 })
        {
            if (seen.Add(candidate))
                yield return candidate;
        }

        for (var current = ManagerDir; current != null; current = Path.GetDirectoryName(current))
        {
            var candidate = Path.Combine(current, "scripts", "start-all.ps1");
            if (seen.Add(candidate))
                yield return candidate;
        }
    }

    private static bool IsPcManagerDir(string dir) =>
        string.Equals(Path.GetFileName(dir), "pc-manager", StringComparison.OrdinalIgnoreCase);

    private static bool HasStartAllScript(string dir) =>
        File.Exists(Path.Combine(dir, "scripts", "start-all.ps1"));

    /// <summary>
    /// Trailing separators are trimmed so GetDirectoryName moves to the real parent instead of
    /// returning the same folder. AppContext.BaseDirectory normally ends with one.
    /// </summary>
    private static string NormalizeDir(string path) =>
        Path.GetFullPath(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
}
