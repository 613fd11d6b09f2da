using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TallyConnector;
using TallyConnector.Relay;

namespace DalbeLorConnector.Tests;

/// <summary>One of the stand-in servers under stubs/, started on a free port for one test.</summary>
sealed class StandIn : IDisposable
{
    readonly Process _process;

    /// <summary>
    /// The port is chosen once, when the object is made, and is passed to the server as --port.
    /// </summary>
    public int Port { get; } = FreePort();
    public string Url => "http://127.0.0.1:" + Port;

    public StandIn(string folder, string assembly, params string[] args)
    {
        var dll = Path.Combine(RepoRoot, "stubs", folder, "bin", "Debug", "net10.0", assembly + ".dll");
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} {string.Join(" ", args)}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            },
        };
        var listening = new TaskCompletionSource<bool>();
        // TrySetResult lets later "listening" lines pass without throwing.
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("listening") == true) listening.TrySetResult(true); };
        _process.Start();
        _process.BeginOutputReadLine();
        // Both output streams are read, so the server never blocks on a full pipe.
        _process.BeginErrorReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
            throw new InvalidOperationException("the stand-in in stubs/" + folder + " did not start");
    }

    public static StandIn Tally() => new("tally", "TallyStandIn");
    public static StandIn Relay() => new("relay", "RelayStandIn");

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited, and that is
        // ignored.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(Config.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "DalbeLorConnector.slnx"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port, which is read back and then
        // released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A fresh store of its own, and a config pointed at this Tally with Acme Traders chosen.</summary>
    public (Config Config, Store Store) Office()
    {
        var config = new Config
        {
            TallyUrl = Url,
            RequestTimeoutSeconds = 20,
            // The sample books are dated in the 2026-27 financial year.
            HistoryFrom = new DateOnly(2026, 4, 1),
            Companies = ["Acme Traders"],
        };
        return (config, NewStore());
    }

    /// <summary>
    /// Each call makes a new database file, named by a Guid, in the temp folder.
    /// </summary>
    public static Store NewStore() => new(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));

    /// <summary>
    /// The ! assumes the JSON is a valid entry; PhoneEntry.From returns null for one that is not.
    /// </summary>
    public static PhoneEntry Entry(string json) => PhoneEntry.From(JsonDocument.Parse(json).RootElement)!;

    public static string Today => DateTime.Today.ToString("yyyy-MM-dd");
}
