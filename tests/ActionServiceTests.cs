/*
 * Checks ActionService's process actions against real processes. Each test starts Node or
 * PowerShell processes, calls one action, and then waits for those processes to exit or for a
 * record file to appear under State. StubTest clears the bridge and CDP ports before and after
 * each test, so every test starts with nothing listening.
 */
using Xunit;

namespace CursordroidBridge.Tests;

public class ActionServiceTests : StubTest
{
    /// <summary>
    /// Returns the listener only after the bridge port shows a listening socket, so a later exit
    /// can only come from the action under test.
    /// </summary>
    private static System.Diagnostics.Process StartListenerOnBridgePort()
    {
        var listener = StartNode($"-e \"require('http').createServer().listen({AppPaths.BridgePort})\"");
        Assert.True(WaitUntil(() => IsListening(AppPaths.BridgePort)));
        return listener;
    }

    [Fact]
    public void Stop_all_ends_the_process_listening_on_the_bridge_port()
    {
        var listener = StartListenerOnBridgePort();

        ActionService.StopAllServices();

        // WaitForExit gives up after 5 s and returns false, so a process that is left running
        // fails the test instead of hanging it.
        Assert.True(listener.WaitForExit(5000));
        Assert.False(IsListening(AppPaths.BridgePort));
    }

    [Fact]
    public void Kill_bridge_ends_the_listener_and_bridge_workers_but_not_cursor()
    {
        var cursor = StartCursor();
        var listener = StartListenerOnBridgePort();
        // The worker holds no port and sleeps for 600000 ms (10 minutes), so the test passes only
        // if the kill ends it by some means other than the port.
        var worker = StartNode($"-e \"setTimeout(() => {{}}, 600000)\" \"{Stubs}/desktop-bridge/tsx watch\"");

        ActionService.KillAllBridgeProcesses(false);

        Assert.True(listener.WaitForExit(5000));
        Assert.True(worker.WaitForExit(5000));
        Assert.False(cursor.HasExited);
    }

    [Fact]
    public void Kill_bridge_ends_powershell_shells_that_write_to_the_bridge_log()
    {
        var command = $"-NoProfile -Command \"Write-Output started *>> '{AppPaths.BridgeLogFile}'; Start-Sleep 600\"";
        var shell = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe", command) { UseShellExecute = false })!;

        ActionService.KillAllBridgeProcesses(false);

        Assert.True(shell.WaitForExit(5000));
    }

    [Fact]
    public async Task Restart_bridge_brings_it_up_and_keeps_user_env_keys()
    {
        var envPath = Path.Combine(AppPaths.BridgeDir, ".env");
        // The stale CDP_URL points at port 1. The restart must replace it with AppPaths.CdpUrl and
        // leave the user's MY_KEY line in place.
        File.WriteAllLines(envPath, new[] { "# mine", "MY_KEY=kept", "CDP_URL=http://127.0.0.1:1" });

        ActionService.RestartBridgeService();

        Assert.True((await StatusService.GetStatusAsync()).Bridge.Running);
        var env = File.ReadAllLines(envPath);
        Assert.Contains("MY_KEY=kept", env);
        Assert.Contains($"CDP_URL={AppPaths.CdpUrl}", env);
        Assert.Contains($"SERVER_PORT={AppPaths.BridgePort}", env);
    }

    [Fact]
    public void Start_all_runs_the_start_script_until_the_bridge_is_healthy()
    {
        Assert.True(ActionService.StartAllServices());
        Assert.True(IsListening(AppPaths.CdpPort));
    }

    [Fact]
    public void Tailscale_app_button_launches_the_app()
    {
        var record = Path.Combine(State, "tailscale-app.log");
        File.Delete(record);

        ActionService.OpenTailscaleApp();

        Assert.True(WaitUntil(() => File.Exists(record)));
    }

    [Fact]
    public void Uninstall_launches_the_uninstaller_found_in_the_install_root()
    {
        var record = Path.Combine(State, "uninstall.log");
        File.Delete(record);

        ActionService.LaunchUninstaller(true);

        Assert.True(WaitUntil(() => File.Exists(record) && File.ReadAllText(record).Contains(AppPaths.InstallRoot)));
    }
}
