using System.Globalization;
using System.Text.RegularExpressions;

namespace TallyConnector.Relay;

/// <summary>The program's version and its log: one dated file a day under Config.LogDirectory.</summary>
public static class App
{
    const int KeepLogDays = 30;

    static readonly object LogLock = new();

    public static string Version { get; } = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Appends one time-stamped line. Logging never stops the work it describes, so it never throws.</summary>
    public static void Log(string message)
    {
        try
        {
            var now = DateTime.Now;
            lock (LogLock)
            {
                Directory.CreateDirectory(Config.LogDirectory);
                File.AppendAllText(
                    Path.Combine(Config.LogDirectory, $"connector-{now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.log"),
                    $"{now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}  {message}{Environment.NewLine}");
            }
        }
        catch { /* a full disk or a locked file costs the line, nothing more */ }
    }

    /// <summary>Drops the log files older than a month.</summary>
    public static void TrimLogs()
    {
        try
        {
            if (!Directory.Exists(Config.LogDirectory)) return;
            foreach (var file in Directory.GetFiles(Config.LogDirectory, "connector-*.log"))
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-KeepLogDays))
                    File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log("could not trim the logs: " + ex.Message); }
    }

    // A web address with its scheme, an IP address, or a host name with a port as the network
    // errors print it; a clock time such as 10:40 has no letter in its host part and stays.
    static readonly Regex Address = new(
        @"\b[a-z][a-z0-9+.-]*://[^\s""'<>()]+|\b\d{1,3}(?:\.\d{1,3}){3}(?::\d+)?\b|\b(?:[\w-]+\.)*[a-z][\w-]*:\d{2,5}\b",
        RegexOptions.IgnoreCase);

    /// <summary>Takes web addresses out of a message before the operator sees it, so the relay's address is never shown.</summary>
    public static string Scrub(string message) => Address.Replace(message, "[address]");
}
