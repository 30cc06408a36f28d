/*
 * Runs GetStatusAsync against four machine states: the bridge and Cursor both up, nothing running,
 * the CDP port held by a plain TCP listener, and Tailscale before and after InvokeTailscaleUp.
 * Each test checks the records that come back rather than any exception.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CursordroidBridge.Tests;

public class StatusServiceTests : StubTest
{
    [Fact]
    public async Task Dashboard_is_ready_with_pairing_code_when_bridge_and_cursor_answer()
    {
        StartCursor();
        StartNode("server.js", Path.Combine(Stubs, "desktop-bridge"));
        Assert.True(WaitUntil(() => IsListening(AppPaths.BridgePort)));

        var status = await StatusService.GetStatusAsync();

        Assert.True(status.Ready);
        Assert.Equal(1, status.Cdp.WorkbenchCount);
        Assert.Matches(@"^\d{6}$", status.Pair?.code);
        Assert.InRange(status.Pair!.expiresIn, 1, 300);
    }

    [Fact]
    public async Task Dashboard_reports_not_ready_without_throwing_when_nothing_runs()
    {
        // With nothing listening, every HTTP call fails and TryGetJsonAsync turns the failure into
        // null, so all flags read false and Pair stays null.
        var status = await StatusService.GetStatusAsync();

        Assert.False(status.Ready);
        Assert.False(status.Bridge.Running);
        Assert.False(status.Cdp.Ok);
        Assert.False(status.Cdp.PortListening);
        Assert.Null(status.Pair);
    }

    [Fact]
    public async Task Cdp_port_held_by_a_process_without_workbench_names_its_owner()
    {
        // This listener answers no HTTP, so /json/list fails and the workbench count is 0. That
        // sends GetStatusAsync into the owner lookup, which should name this test process.
        var listener = new TcpListener(IPAddress.Loopback, AppPaths.CdpPort);
        listener.Start();
        try
        {
            var status = await StatusService.GetStatusAsync();

            Assert.False(status.Cdp.Ok);
            Assert.True(status.Cdp.PortListening);
            Assert.EndsWith($"(PID {Process.GetCurrentProcess().Id})", status.Cdp.PortOwner);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task Tailscale_up_connects_this_machine()
    {
        File.Delete(Path.Combine(State, "tailscale"));
        var before = (await StatusService.GetStatusAsync()).Tailscale;
        Assert.True(before.Installed);
        Assert.False(before.Connected);
        Assert.Equal("Stopped", before.Backend);

        ActionService.InvokeTailscaleUp();

        var after = (await StatusService.GetStatusAsync()).Tailscale;
        Assert.True(after.Connected);
        Assert.Equal(Dns.GetHostName(), after.Hostname);
        // The IP is the first entry of Self.TailscaleIPs in the status JSON.
        Assert.StartsWith("100.", after.Ip);
    }
}
