using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

// The tests share ports 3847 and 9333, the stand-ins' state and the manager log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CursordroidBridge.Tests;

/// <summary>
/// Runs each test with the stand-ins in stubs/ (first on PATH, working folder stubs/) and with
/// nothing listening on the bridge and CDP ports before and after it.
/// </summary>
public abstract class StubTest : IDisposable
{
    protected static readonly string Stubs = AppPaths.RepoRoot;
    protected static readonly string State = Path.Combine(Stubs, ".state");

    static StubTest()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.CurrentDirectory = Stubs;
        Directory.CreateDirectory(State);
    }

    protected StubTest() => StopServices();

    public void Dispose() => StopServices();

    protected static Process StartNode(string arguments, string? workingDirectory = null) =>
        Process.Start(new ProcessStartInfo("node", arguments) { UseShellExecute = false, WorkingDirectory = workingDirectory ?? Stubs })!;

    protected static Process StartCursor()
    {
        var cursor = StartNode($"\"{Stubs}/cursor/server.js\" {AppPaths.CdpPort}");
        Assert.True(WaitUntil(() => IsListening(AppPaths.CdpPort)), "Cursor stand-in did not listen");
        return cursor;
    }

    protected static bool WaitUntil(Func<bool> condition, int seconds = 15)
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            if (condition())
                return true;
            Thread.Sleep(100);
        }
        return condition();
    }

    protected static bool IsListening(int port) => ListenerPids(port).Any();

    private static IEnumerable<int> ListenerPids(int port)
    {
        using var ss = Process.Start(new ProcessStartInfo("ss", $"-Hltnp sport = :{port}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = ss.StandardOutput.ReadToEnd();
        ss.WaitForExit();
        return Regex.Matches(output, @"pid=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
    }

    /// <summary>Ends what the tests and the stand-ins started: listeners, bridge shells, Cursor's stand-in.</summary>
    private static void StopServices()
    {
        Process.Start("pkill", $"-9 -f \"{Stubs}/(desktop-bridge|cursor)\"")!.WaitForExit();
        foreach (var pid in ListenerPids(AppPaths.BridgePort).Concat(ListenerPids(AppPaths.CdpPort)))
        {
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (ArgumentException)
            {
                // already gone
            }
        }
        Assert.True(WaitUntil(() => !IsListening(AppPaths.BridgePort) && !IsListening(AppPaths.CdpPort)));
    }
}
