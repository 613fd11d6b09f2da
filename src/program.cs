/*
 * Starts the program in one of two ways and also supplies secret and hash helpers. Any of the
 * switches --probe, --register, --sync, --serve, --help or /? runs a single job under invariant
 * culture and returns without taking the single-instance lock. Otherwise a machine-wide named
 * mutex keeps to one copy, and global handlers log unexpected exceptions. The config file is
 * written on first run, and a login dialog appears while the login is incomplete. The main window
 * then runs until closed. Secrets makes random base64url secrets and derives a 24-character office
 * handle from a secret's SHA-256 hex, which it compares in constant time.
 */
namespace TallyConnector;

using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using TallyConnector.Relay;

static class Program
{
    /// <summary>
    /// The Global\ prefix puts the mutex name in the machine-wide namespace, so a copy started in
    /// another sign-in session also finds it.
    /// </summary>
    const string SingleInstanceName = "Global\\DalbeLorTallyConnector";

    /// <summary>
    /// Any failure to extract the executable's icon yields null, so users of AppIcon must cope with
    /// having no icon.
    /// </summary>
    static Icon? LoadAppIcon()
    {
        try { return Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { return null; }
    }

    /// <summary>
    /// Computed once, when the class is first initialised.
    /// </summary>
    public static Icon? AppIcon { get; } = LoadAppIcon();

    [STAThread]
    static void Main(string[] args)
    {
        // Command-line runs: do one job and leave, without the single-instance lock.
        if (args.Any(a => a.Equals("--probe", StringComparison.OrdinalIgnoreCase))
         || args.Any(a => a.Equals("--register", StringComparison.OrdinalIgnoreCase))
         || args.Any(a => a.Equals("--sync", StringComparison.OrdinalIgnoreCase))
         || args.Any(a => a.Equals("--serve", StringComparison.OrdinalIgnoreCase))
         || args.Any(a => a.Equals("--help", StringComparison.OrdinalIgnoreCase))
         || args.Any(a => a.Equals("/?", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            // Invariant culture for threads that set none of their own, so numbers and dates are
            // formatted the same whatever the PC's regional settings.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

            // Help takes precedence: "--help --sync" only shows this box and runs no job.
            if (args.Any(a => a.Equals("--help", StringComparison.OrdinalIgnoreCase))
             || args.Any(a => a.Equals("/?", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(
                    "DalbeLor Tally Connector " + App.Version + "\n\n" +
                    "Run with no switches to open the window.\n\n" +
                    "--tray       open straight into the notification area, with no window\n" +
                    "             (this is how Windows starts it)\n" +
                    "--probe      read everything and write a diagnostic report\n" +
                    "--register   give this PC its identity and write the result to a file\n" +
                    "--sync       read Tally into books.db once and exit (for Task Scheduler)\n" +
                    "--serve      no window: stay connected to the relay and serve the phones,\n" +
                    "             reading Tally on the usual timer, until the process is ended\n" +
                    "             (needs the login made once in the window)\n\n" +
                    "Files are kept in:\n" + Config.BaseDirectory,
                    "DalbeLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var settings = Config.Load();
            // Precedence is probe, then serve, then register, then sync. For example "--sync
            // --register" runs Register, because the final branch checks only for --register.
            if (args.Any(a => a.Equals("--probe", StringComparison.OrdinalIgnoreCase)))
                Probe.Run(settings);
            else if (args.Any(a => a.Equals("--serve", StringComparison.OrdinalIgnoreCase)))
                Environment.ExitCode = Headless.Serve(settings);
            else
                Environment.ExitCode = args.Any(a => a.Equals("--register", StringComparison.OrdinalIgnoreCase))
                    ? Headless.Register(settings)
                    : Headless.Sync(settings);
            return;
        }

        // Started by Windows at sign-in: open straight into the notification area,
        // so a booting computer shows nothing - that is the point.
        var startHidden = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase)
                                     || a.Equals("/tray", StringComparison.OrdinalIgnoreCase));

        // One copy only. The second one finds the mutex and leaves.
        using var mutex = new Mutex(true, SingleInstanceName, out var isFirst);
        if (!isFirst)
        {
            // A hidden start that finds a running copy leaves silently, with no box at sign-in.
            if (!startHidden)
                MessageBox.Show("DalbeLor Tally Connector is already running.\n\nLook for its icon in the notification area, by the clock.",
                    "Already running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Setup comes after the mutex check, so a second copy exits before doing any of it.
        ApplicationConfiguration.Initialize();
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

        // Anything unexpected lands in the log and is told to the operator.
        // Nothing is allowed to disappear.
        Application.ThreadException += (_, e) => Fatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Fatal(e.ExceptionObject as Exception);
        // Faulted tasks nobody awaited are logged and marked observed rather than being treated as
        // fatal.
        TaskScheduler.UnobservedTaskException += (_, e) => { App.Log("unobserved task exception: " + e.Exception.Message); e.SetObserved(); };

        // Old logs are trimmed before the first line of this run is written.
        App.TrimLogs();
        App.Log("starting, version " + App.Version + ", base " + Config.BaseDirectory);

        var config = Config.Load();
        // First ever run: put the file on disk while we are still allowed to.
        if (!File.Exists(Config.FilePath))
        {
            try { config.Save(); }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not write next to the program:\n\n" + Config.FilePath + "\n\n" + ex.Message +
                    "\n\nMove DalbeLorConnector.exe into a folder of its own, somewhere like C:\\DalbeLor, and run it again.",
                    "Nowhere to save", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        // The login form is offered only when the Connector does not yet know
        // who its customer is.
        if (config.Login is not { IsComplete: true })
        {
            var store = new Store(Config.StorePath);
            using var first = new LoginForm(config, new SyncEngine(config, store), false);
            first.StartPosition = FormStartPosition.CenterScreen;
            first.ShowDialog();
        }

        // Blocks until the main form closes, then logs the shutdown.
        Application.Run(new MainForm(config, startHidden));
        App.Log("closed");
    }

    static void Fatal(Exception? ex)
    {
        // ex is null when something other than an Exception was thrown, and then only "FATAL " is
        // logged.
        App.Log("FATAL " + ex);
        MessageBox.Show(
            "DalbeLor hit a problem it could not recover from.\n\n" + (ex?.Message) + "\n\n" +
            "The details are in:\n" + Config.LogDirectory,
            "DalbeLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Exit code 1 ends the whole process, including when the handler runs on a background
        // thread.
        Environment.Exit(1);
    }

    internal static void OpenLogFolder()
    {
        try
        {
            // Creating the folder first means a fresh install can still open it before any log
            // exists.
            Directory.CreateDirectory(Config.LogDirectory);
            // UseShellExecute hands the folder path to the Windows shell, which opens it in the
            // default folder viewer.
            Process.Start(new ProcessStartInfo(Config.LogDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Log("could not open log folder: " + ex.Message);
        }
    }
}

/// <summary>
/// The office identity helpers:
///   officeId    = sha256(officeSecret)[0..24]   public handle
/// </summary>
public static class Secrets
{
    /// <summary>A fresh 256-bit secret, base64url. 43 characters, no padding.</summary>
    public static string NewSecret() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters, of which OfficeIdOf keeps
    /// the first 24.
    /// </summary>
    public static string Sha256Hex(string value) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>The public office handle. Not secret - appears in URLs.</summary>
    public static string OfficeIdOf(string officeSecret) => Sha256Hex(officeSecret)[..24];

    /// <summary>Fingerprint for the log: enough to correlate, not enough to use.</summary>
    public static string PrefixOf(string secret) => secret.Length > 12 ? secret[..12] : secret;

    /// <summary>Constant-time hex comparison, for testing a presented secret on this PC.</summary>
    public static bool SameHash(string aHex, string bHex)
    {
        // Unequal lengths return false at once, so only equal-length strings reach the byte
        // comparison.
        if (aHex.Length != bHex.Length) return false;
        try
        {
            // Both strings are decoded to bytes first. Odd length or a non-hex character throws
            // FormatException, which counts as a mismatch. Case is ignored: "ab" and "AB" decode
            // to the same byte.
            return System.Security.Cryptography.CryptographicOperations
                .FixedTimeEquals(Convert.FromHexString(aHex), Convert.FromHexString(bHex));
        }
        catch (FormatException) { return false; }
    }
}
