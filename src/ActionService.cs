/*
 * Drives the bridge's lifecycle by launching PowerShell and other executables. Starting updates
 * .env, ensures a firewall rule and stops any old bridge, in that order. It then launches a
 * minimized PowerShell that runs npm run dev with output appended to the bridge log, and polls
 * /health until it reports ok or the wait runs out. Stopping kills whatever owns the bridge port
 * and, in full mode, processes matched by command line. Every kill goes through
 * TryKillProcessTree, which shares one set of killed PIDs per operation so no PID is targeted
 * twice. The remaining methods open the pairing page, launch Tailscale or start an uninstaller.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace CursordroidBridge;

internal static class ActionService
{
    /// <summary>
    /// Shared by every health poll. The three-second timeout stops one request from stalling the
    /// one-second polling loop, and the caller swallows the resulting timeout exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>Stop bridge only (Cursor stays open). Used before Start Bridge.</summary>
    public static void StopBridgeProcess()
    {
        // Simple mode kills only the port owner's process tree and then waits two seconds.
        KillAllBridgeProcesses(simple: true);
    }

    /// <summary>Kill bridge listener on port 3847 and related npm/tsx/node workers. Not Cursor (9333).</summary>
    public static void KillAllBridgeProcesses(bool simple = false)
    {
        if (simple)
            ManagerLog.Write("Stopping bridge (Cursor will stay open)...");
        else
            ManagerLog.Write("Kill Bridge: stopping bridge + related node/tsx/npm processes (Cursor is not affected)...");

        // Holds the PIDs killed during this call and is passed to every helper. A process reached
        // by several routes (port owner, command-line match, child of another) is therefore killed
        // once. Its count feeds the final log line.
        var killed = new HashSet<int>();

        TryKillPortOwner(AppPaths.BridgePort, killed, "bridge listener");

        if (!simple)
        {
            // Kill tsx/node/npm workers running from desktop-bridge
            KillBridgeRelatedProcesses(killed);
            // Kill PowerShell shells we launched with npm run dev in desktop-bridge
            KillManagerSpawnedBridgeShells(killed);
        }

        // Gives killed processes time to exit and free the port before it is checked again: 2000
        // ms in simple mode, 1500 ms otherwise.
        Thread.Sleep(simple ? 2000 : 1500);

        var remaining = StatusService.GetPortOwner(AppPaths.BridgePort);
        // Only one retry is made, and the method returns normally whether or not the port is
        // freed.
        if (remaining != null)
        {
            ManagerLog.Write($"Port {AppPaths.BridgePort} still in use by PID {remaining.Pid} — retrying...", "WARN");
            // If the remaining owner's PID is already in killed, TryKillProcessTree returns at
            // once, so the retry acts only on a PID not yet handled.
            TryKillPortOwner(AppPaths.BridgePort, killed, "bridge listener (retry)");
            Thread.Sleep(1000);
        }

        ManagerLog.Write(simple
            ? "Bridge stopped"
            : $"Kill Bridge complete ({killed.Count} process(es) stopped)");
    }

    private static void TryKillPortOwner(int port, HashSet<int> killed, string label)
    {
        var owner = StatusService.GetPortOwner(port);
        // No owner means nothing is listening on the port, so there is nothing to stop.
        if (owner is null)
            return;

        ManagerLog.Write($"Stopping {label} (PID {owner.Pid}, {owner.Name})...");
        TryKillProcessTree(owner.Pid, killed);
    }

    private static void KillBridgeRelatedProcesses(HashSet<int> killed)
    {
        // The path is embedded in a single-quoted PowerShell literal, where a quote must be
        // doubled; a folder named it's becomes it''s.
        var bridgeDir = AppPaths.BridgeDir.Replace("'", "''");
        // The filter first drops processes with no command line, Cursor.exe, and anything
        // mentioning cursordroid bridge. Inside the bridge folder it keeps npm run dev, tsx, and
        // the built dist/server/index. Outside it, only node.exe or tsx.exe whose command line
        // contains the port number is kept. Doubled braces are C# interpolation escapes, and
        // doubled quotes let $bridgeDir expand.
        var script = $@"
$bridgeDir = '{bridgeDir}'
Get-CimInstance Win32_Process -ErrorAction SilentlyContinue | Where-Object {{
    $cmd = $_.CommandLine
    if (-not $cmd) {{ return $false }}
    if ($cmd -match '(?i)\\Cursor\.exe') {{ return $false }}
    if ($cmd -match '(?i)cursordroid bridge') {{ return $false }}
    $inBridge = ($cmd -like ""*$bridgeDir*"") -or ($cmd -like '*desktop-bridge*') -or ($cmd -like '*curzordroid-bridge*')
    if (-not $inBridge) {{
        return ($_.Name -in @('node.exe','tsx.exe')) -and ($cmd -like '*{AppPaths.BridgePort}*')
    }}
    return ($cmd -like '*npm run dev*') -or ($cmd -like '*tsx watch*') -or ($cmd -like '*tsx *') -or ($cmd -like '*dist/server/index*') -or ($cmd -like '*dist\server\index*')
}} | ForEach-Object {{ $_.ProcessId }}
";
        foreach (var pid in RunPowerShellPidList(script))
            TryKillProcessTree(pid, killed);
    }

    private static void KillManagerSpawnedBridgeShells(HashSet<int> killed)
    {
        var bridgeDir = AppPaths.BridgeDir.Replace("'", "''");
        var logFile = AppPaths.BridgeLogFile.Replace("'", "''");
        // Matches powershell.exe whose command line holds both the bridge folder and npm run dev,
        // or the bridge log path. The shell StartBridgeProcess launches contains all three.
        var script = $@"
$bridgeDir = '{bridgeDir}'
$logFile = '{logFile}'
Get-CimInstance Win32_Process -ErrorAction SilentlyContinue | Where-Object {{
    $_.Name -eq 'powershell.exe' -and $_.CommandLine -and (
        ($_.CommandLine -like ""*$bridgeDir*"" -and $_.CommandLine -like '*npm run dev*') -or
        ($_.CommandLine -like ""*$logFile*"")
    )
}} | ForEach-Object {{ $_.ProcessId }}
";
        foreach (var pid in RunPowerShellPidList(script))
            TryKillProcessTree(pid, killed);
    }

    /// <summary>
    /// Returns every positive integer the script prints, one per line; other lines are dropped. Any
    /// exception occurs before parsing, so failure yields an empty list.
    /// </summary>
    internal static IEnumerable<int> RunPowerShellPidList(string script)
    {
        var pids = new List<int>();
        try
        {
            // -EncodedCommand expects Base64 of UTF-16LE bytes, which Encoding.Unicode produces.
            // This avoids quoting a multi-line script on the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var psi = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -EncodedCommand {encoded}",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc is null)
                return pids;

            // Reading all output before WaitForExit keeps the child from blocking on a full
            // redirected pipe.
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(line.Trim(), out var pid) && pid > 0)
                    pids.Add(pid);
            }
        }
        catch
        {
            // ignore
        }

        return pids;
    }

    private static void TryKillProcessTree(int pid, HashSet<int> killed)
    {
        // Non-positive PIDs and PIDs already in killed are skipped, which also ends recursion on
        // repeats.
        if (pid <= 0 || killed.Contains(pid))
            return;

        try
        {
            // Children are handled depth-first before their parent. Each child costs one
            // PowerShell launch through GetChildProcessIds.
            foreach (var child in GetChildProcessIds(pid))
                TryKillProcessTree(child, killed);

            // Rechecked because the recursion may have reached this PID after the entry check.
            if (killed.Contains(pid))
                return;

            var proc = Process.GetProcessById(pid);
            ManagerLog.Write($"  Killing PID {pid} ({proc.ProcessName})");
            proc.Kill(entireProcessTree: true);
            killed.Add(pid);
        }
        catch
        {
            // If the lookup or the tree kill throws, a plain Kill of this process alone is tried.
            // A PID that has already exited throws again and stays out of killed.
            try
            {
                Process.GetProcessById(pid).Kill();
                killed.Add(pid);
            }
            catch
            {
                // ignore
            }
        }
    }

    private static IEnumerable<int> GetChildProcessIds(int parentPid)
    {
        var script = $"Get-CimInstance Win32_Process -Filter \"ParentProcessId={parentPid}\" -ErrorAction SilentlyContinue | ForEach-Object {{ $_.ProcessId }}";
        return RunPowerShellPidList(script);
    }

    /// <summary>
    /// Existing KEY=VALUE pairs are kept, with values trimmed and the last duplicate key winning
    /// case-insensitively. CDP_URL is always overwritten, and the other three keys are only added
    /// when missing. Comment lines, blank lines and lines without a key are lost on rewrite; for
    /// example, LOG_LEVEL = debug is written back as LOG_LEVEL=debug.
    /// </summary>
    public static void UpdateBridgeEnv()
    {
        var envPath = Path.Combine(AppPaths.BridgeDir, ".env");
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (File.Exists(envPath))
        {
            foreach (var line in File.ReadAllLines(envPath))
            {
                var idx = line.IndexOf('=');
                // idx > 0 rejects lines starting with '=' or lacking one, and lines whose trimmed
                // text begins with # are treated as comments.
                if (idx > 0 && !line.TrimStart().StartsWith('#'))
                    dict[line[..idx].Trim()] = line[(idx + 1)..].Trim();
            }
        }

        dict["CDP_URL"] = AppPaths.CdpUrl;
        dict.TryAdd("SERVER_PORT", AppPaths.BridgePort.ToString());
        dict.TryAdd("SERVER_HOST", "0.0.0.0");
        dict.TryAdd("LOG_LEVEL", "info");

        File.WriteAllLines(envPath, dict.Select(kv => $"{kv.Key}={kv.Value}"));
    }

    /// <summary>
    /// The rule is identified only by its display name, which includes the port. Cmdlet errors are
    /// silenced by -ErrorAction SilentlyContinue, so only exceptions from starting PowerShell reach
    /// the warning.
    /// </summary>
    public static void EnsureBridgeFirewallRule()
    {
        try
        {
            var check = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -Command \"Get-NetFirewallRule -DisplayName 'Curzordroid Bridge {AppPaths.BridgePort}' -ErrorAction SilentlyContinue\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            var existing = check?.StandardOutput.ReadToEnd() ?? string.Empty;
            check?.WaitForExit();

            // Any output from Get-NetFirewallRule means a rule with that name already exists.
            if (!string.IsNullOrWhiteSpace(existing))
                return;

            ManagerLog.Write($"Adding firewall rule for TCP {AppPaths.BridgePort}...");
            var add = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -Command \"New-NetFirewallRule -DisplayName 'Curzordroid Bridge {AppPaths.BridgePort}' -Direction Inbound -Protocol TCP -LocalPort {AppPaths.BridgePort} -Action Allow -ErrorAction SilentlyContinue\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(add)?.WaitForExit();
        }
        catch (Exception ex)
        {
            ManagerLog.Write("Firewall rule skipped: " + ex.Message, "WARN");
        }
    }

    /// <summary>Start bridge only (:3847), not Cursor.</summary>
    public static bool StartBridgeProcess()
    {
        // Throws instead of returning false when the bridge folder is missing; false is reserved
        // for a failed health check.
        if (!Directory.Exists(AppPaths.BridgeDir))
            throw new InvalidOperationException("desktop-bridge not found at " + AppPaths.BridgeDir);

        // .env is rewritten before the new process launches, so it starts with the current
        // CDP_URL.
        UpdateBridgeEnv();
        EnsureBridgeFirewallRule();
        StopBridgeProcess();
        ManagerLog.EnsureLogDir();

        var bridgeDir = EscapeForPowerShellSingleQuoted(AppPaths.BridgeDir);
        var bridgeLog = EscapeForPowerShellSingleQuoted(AppPaths.BridgeLogFile);
        // *>> appends every output stream to the bridge log. Both paths are escaped because they
        // sit in single-quoted literals.
        var inner = $"Set-Location -LiteralPath '{bridgeDir}'; npm run dev *>> '{bridgeLog}' 2>&1";
        // -NoExit keeps the shell alive after npm exits. Its command line, holding the folder and
        // npm run dev, is what KillManagerSpawnedBridgeShells matches.
        var args = $"-NoExit -Command \"{inner}\"";
        LaunchPowerShell(args, AppPaths.BridgeDir, minimized: true);
        ManagerLog.Write("Bridge start requested (logs: bridge.log)");
        // Success depends only on /health answering ok within 30 polls.
        return WaitForBridgeHealth(30, "Bridge");
    }

    /// <summary>Run repo start-all.ps1.</summary>
    public static bool StartAllServices()
    {
        if (!File.Exists(AppPaths.StartAllScript))
            throw new InvalidOperationException("start-all.ps1 not found at " + AppPaths.StartAllScript);

        ManagerLog.Write($"Starting all services via {AppPaths.StartAllScript} (repo: {AppPaths.RepoRoot})...");
        // Unlike StartBridgeProcess, this does not stop the old bridge or update .env first. The
        // script's output goes to the manager log.
        var inner = $"& '{EscapeForPowerShellSingleQuoted(AppPaths.StartAllScript)}' *>> '{EscapeForPowerShellSingleQuoted(AppPaths.LogFile)}' 2>&1";
        // Doubled braces become a literal PowerShell script block { ... } that runs the
        // invocation.
        var args = $"-NoProfile -ExecutionPolicy Bypass -Command \"& {{ {inner} }}\"";
        var proc = LaunchPowerShell(args, AppPaths.RepoRoot, minimized: false);
        if (proc is null)
        {
            ManagerLog.Write("Failed to launch start-all.ps1 (Process.Start returned null)", "ERROR");
            return false;
        }

        ManagerLog.Write($"start-all.ps1 launched (PID {proc.Id}, log: {AppPaths.LogFile})");
        Thread.Sleep(3000);
        // A three-second pause, then up to 90 polls, allows for the longer startup of the whole
        // script.
        return WaitForBridgeHealth(90, "Start All");
    }

    /// <summary>
    /// Returns null after logging when the start throws. When minimized is true a console is
    /// created and the window style is Minimized; otherwise no window is created and the style is
    /// Hidden.
    /// </summary>
    private static Process? LaunchPowerShell(string arguments, string workingDirectory, bool minimized)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = !minimized,
            WindowStyle = minimized ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Hidden
        };

        try
        {
            return Process.Start(psi);
        }
        catch (Exception ex)
        {
            ManagerLog.Write("PowerShell launch failed: " + ex.Message, "ERROR");
            return null;
        }
    }

    private static string EscapeForPowerShellSingleQuoted(string value) => value.Replace("'", "''");

    /// <summary>
    /// Sleeps before each request, so the first check comes after one second and the total wait is
    /// roughly seconds × (1 s + request time). Healthy means the JSON root has an ok property equal
    /// to true. A missing property, a non-boolean ok, a non-JSON body, an HTTP error or a timeout
    /// all count as not yet healthy; {"ok":false} keeps waiting.
    /// </summary>
    private static bool WaitForBridgeHealth(int seconds, string logLabel)
    {
        for (var i = 0; i < seconds; i++)
        {
            Thread.Sleep(1000);
            try
            {
                // Blocks on the async call, so the calling thread is held for the whole wait.
                using var doc = Http.GetFromJsonAsync<JsonDocument>($"{AppPaths.BridgeUrl}/health").GetAwaiter().GetResult();
                if (doc?.RootElement.TryGetProperty("ok", out var ok) == true && ok.GetBoolean())
                {
                    ManagerLog.Write($"{logLabel}: bridge is healthy on :{AppPaths.BridgePort}");
                    return true;
                }
            }
            catch
            {
                // keep waiting
            }
        }

        ManagerLog.Write($"{logLabel}: bridge health check timed out on :{AppPaths.BridgePort} — see {AppPaths.LogFile} and {AppPaths.BridgeLogFile}", "ERROR");
        return false;
    }

    public static void StopAllServices()
    {
        // Uses the simple stop, so only the port owner's process tree is killed.
        KillAllBridgeProcesses(simple: true);
        ManagerLog.Write("Stop complete — restart Cursor manually if needed");
    }

    public static void RestartBridgeService()
    {
        ManagerLog.Write("Restarting bridge (Cursor will stay open)...");
        // Turns a failed health check into an exception. Stopping the old bridge happens inside
        // StartBridgeProcess.
        if (!StartBridgeProcess())
            throw new InvalidOperationException($"Bridge failed to start on port {AppPaths.BridgePort}. Check {AppPaths.BridgeLogFile} and {AppPaths.LogFile}.");
    }

    public static void OpenPairingPage()
    {
        var url = $"{AppPaths.BridgeUrl}/pair";
        ManagerLog.Write("Opening pairing page: " + url);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Launch Tailscale desktop app (tray / UI on Windows).</summary>
    public static void OpenTailscaleApp()
    {
        // Checked in order, and the first existing file is opened. If neither exists, the download
        // page opens in the default browser.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "Tailscale.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Tailscale", "Tailscale.exe")
        };

        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                ManagerLog.Write("Opening Tailscale app: " + path);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return;
            }
        }

        ManagerLog.Write("Tailscale app not found — open from system tray", "WARN");
        Process.Start(new ProcessStartInfo("https://tailscale.com/download") { UseShellExecute = true });
    }

    /// <summary>
    /// Falls back to the bare name tailscale, which leaves lookup to PATH when the fixed install
    /// path is absent.
    /// </summary>
    internal static string TailscaleExe => File.Exists(@"C:\Program Files\Tailscale\tailscale.exe")
            ? @"C:\Program Files\Tailscale\tailscale.exe"
            : "tailscale";

    /// <summary>Run tailscale up.</summary>
    public static void InvokeTailscaleUp()
    {
        ManagerLog.Write("Running tailscale up...");
        try
        {
            using var tsProc = Process.Start(new ProcessStartInfo
            {
                FileName = TailscaleExe,
                Arguments = "up",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("Failed to start tailscale");

            // Standard output and standard error are joined into one log entry.
            var output = (tsProc.StandardOutput.ReadToEnd() + tsProc.StandardError.ReadToEnd()).Trim();
            tsProc.WaitForExit();

            if (!string.IsNullOrEmpty(output))
                ManagerLog.Write(output);
            else
                ManagerLog.Write("tailscale up completed");
        }
        catch (Exception ex)
        {
            ManagerLog.Write("tailscale up failed: " + ex.Message, "ERROR");
            ManagerLog.Write("You may need to run Tailscale from the system tray or as admin", "WARN");
        }
    }

    public static void LaunchUninstaller(bool alreadyConfirmed = false)
    {
        // alreadyConfirmed skips the launcher and goes straight to the unins*.exe or script
        // fallbacks. The chain throws only when none of the three exists.
        if (!alreadyConfirmed && File.Exists(AppPaths.UninstallLauncherPath))
        {
            ManagerLog.Write("Launching uninstaller: " + AppPaths.UninstallLauncherPath);
            Process.Start(new ProcessStartInfo(AppPaths.UninstallLauncherPath) { UseShellExecute = true });
            return;
        }

        var innoSetup = AppPaths.FindInnoUninstaller();
        if (innoSetup != null)
        {
            ManagerLog.Write("Launching Inno uninstaller: " + innoSetup);
            Process.Start(new ProcessStartInfo(innoSetup) { UseShellExecute = true });
            return;
        }

        if (!File.Exists(AppPaths.UninstallScriptPath))
            throw new InvalidOperationException("Uninstaller not found. Use Settings → Apps → Cursordroid Bridge → Uninstall.");

        ManagerLog.Write("Launching PowerShell uninstall script: " + AppPaths.UninstallScriptPath);
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-ExecutionPolicy Bypass -NoProfile -File \"{AppPaths.UninstallScriptPath}\" -InstallDir \"{AppPaths.InstallRoot}\"",
            UseShellExecute = true
        });
    }
}
