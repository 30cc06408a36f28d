using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace CursordroidBridge;

/// <summary>Pairing info as the bridge's GET /pair/info sends it; the names are its JSON names.</summary>
internal sealed class PairInfo
{
    public string? code { get; set; }
    public string? pairUrl { get; set; }
    public int expiresIn { get; set; }
    public string? host { get; set; }
    public string? tailscaleHostname { get; set; }
}

internal sealed record PortOwner(int Pid, string Name);

internal sealed record BridgeStatus(bool Running, bool Connected, int Port);

internal sealed record CdpStatus(bool Ok, int WorkbenchCount, bool PortListening, string? PortOwner);

internal sealed record TailscaleStatus(bool Installed, bool Connected, string? Backend, string? Hostname, string? Ip);

internal sealed record ServiceStatus(
    DateTime CheckedAt, BridgeStatus Bridge, CdpStatus Cdp, TailscaleStatus Tailscale, PairInfo? Pair)
{
    public bool Ready => Bridge.Running && Bridge.Connected;
}

/// <summary>
/// Reads the state of the bridge, Cursor's CDP port and Tailscale. A service that does not answer
/// is reported as not running; nothing here throws for it.
/// </summary>
internal static class StatusService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>Runs off the UI thread; each HTTP call gives up after 2 s.</summary>
    public static Task<ServiceStatus> GetStatusAsync() => Task.Run(async () =>
    {
        var checkedAt = DateTime.Now;

        using var health = await TryGetJsonAsync<JsonDocument>($"{AppPaths.BridgeUrl}/health");
        var bridge = new BridgeStatus(
            IsTrue(health?.RootElement, "ok"), IsTrue(health?.RootElement, "cdpConnected"), AppPaths.BridgePort);

        using var targets = await TryGetJsonAsync<JsonDocument>($"{AppPaths.CdpUrl}/json/list");
        var cdpOk = targets?.RootElement.ValueKind == JsonValueKind.Array;
        var workbenchCount = cdpOk
            ? targets!.RootElement.EnumerateArray().Count(t =>
                GetString(t, "type") == "page" && GetString(t, "url")?.Contains("workbench") == true)
            : 0;
        var listening = IsPortListening(AppPaths.CdpPort);
        // The owner is only shown when the port is open but no workbench is linked, and looking it
        // up starts PowerShell, so it is skipped otherwise.
        var owner = listening && workbenchCount == 0 ? GetPortOwner(AppPaths.CdpPort) : null;
        var cdp = new CdpStatus(cdpOk, workbenchCount, listening, owner is null ? null : $"{owner.Name} (PID {owner.Pid})");

        var pair = await TryGetJsonAsync<PairInfo>($"{AppPaths.BridgeUrl}/pair/info");
        return new ServiceStatus(checkedAt, bridge, cdp, GetTailscaleStatus(), pair);
    });

    /// <summary>The process listening on the local TCP port, or null when nothing listens.</summary>
    public static PortOwner? GetPortOwner(int port)
    {
        var script = $"Get-NetTCPConnection -LocalPort {port} -State Listen -ErrorAction SilentlyContinue | Select-Object -First 1 -ExpandProperty OwningProcess";
        var pid = ActionService.RunPowerShellPidList(script).FirstOrDefault();
        if (pid == 0)
            return null;

        try
        {
            return new PortOwner(pid, Process.GetProcessById(pid).ProcessName);
        }
        catch (ArgumentException)
        {
            // The process exited after the query, so nothing listens any more.
            return null;
        }
    }

    private static TailscaleStatus GetTailscaleStatus()
    {
        string output;
        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = ActionService.TailscaleExe,
                Arguments = "status --json",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("Failed to start tailscale");
            output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
        }
        catch
        {
            return new TailscaleStatus(false, false, null, null, null);
        }

        try
        {
            using var doc = JsonDocument.Parse(output);
            var backend = GetString(doc.RootElement, "BackendState");
            doc.RootElement.TryGetProperty("Self", out var self);
            var ip = self.ValueKind == JsonValueKind.Object && self.TryGetProperty("TailscaleIPs", out var ips)
                     && ips.ValueKind == JsonValueKind.Array && ips.GetArrayLength() > 0
                ? ips[0].GetString()
                : null;
            return new TailscaleStatus(true, backend == "Running", backend, GetString(self, "HostName"), ip);
        }
        catch (Exception)
        {
            // Started but gave no status JSON (e.g. the service is not running).
            return new TailscaleStatus(true, false, null, null, null);
        }
    }

    private static async Task<T?> TryGetJsonAsync<T>(string url) where T : class
    {
        try
        {
            return await Http.GetFromJsonAsync<T>(url);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsPortListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync("127.0.0.1", port).Wait(1000) && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsTrue(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string? GetString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
