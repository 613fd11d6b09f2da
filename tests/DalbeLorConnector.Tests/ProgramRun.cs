using System.Diagnostics;

namespace DalbeLorConnector.Tests;

/// <summary>The built program, copied to a folder of its own and started under xvfb-run as a user starts it.</summary>
sealed class ProgramRun : IDisposable
{
    readonly Process _run;

    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "connector-" + Guid.NewGuid())).FullName;

    public ProgramRun(string? connectorJson, string args = "")
    {
        foreach (var file in Directory.GetFiles(Path.Combine(StandIn.RepoRoot, "src", "bin", "Debug", "net48")))
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        if (connectorJson is not null) File.WriteAllText(Path.Combine(Folder, "connector.json"), connectorJson);
        _run = Process.Start(new ProcessStartInfo("xvfb-run", $"-a mono \"{Path.Combine(Folder, "DalbeLorConnector.exe")}\" {args}")
            { UseShellExecute = false, WorkingDirectory = Folder })!;
    }

    public bool Exited => _run.HasExited;

    /// <summary>The text of the first file matching the pattern once it holds the marker, or what it holds after a minute.</summary>
    public string WaitFor(string pattern, string marker)
    {
        var text = "";
        for (var waited = 0; waited < 120 && !text.Contains(marker); waited++)
        {
            Thread.Sleep(500);
            var found = Directory.GetFiles(Folder, pattern, SearchOption.AllDirectories);
            text = found.Length > 0 ? File.ReadAllText(found[0]) : "";
        }
        return text;
    }

    public void Dispose()
    {
        // Only the program is ended; xvfb-run then takes its display down itself.
        Process.Start("pkill", $"-f \"^mono {Folder}\"")!.WaitForExit();
        _run.WaitForExit(10000);
        _run.Dispose();
    }
}
