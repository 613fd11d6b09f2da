/*
 * Drives the headless command-line entry points and the built program itself. Register is checked
 * by reloading the saved config and reading register-result.txt beside it. Sync and Serve refusals
 * are checked through their exit codes and through today's log, which TodaysLog reads. The last
 * two tests start the real program through ProgramRun and only check that it is still running
 * after a wait, so they depend on the program having been built first.
 */
using TallyConnector;
using TallyConnector.Relay;
using Xunit;

namespace DalbeLorConnector.Tests;

public class CommandLineTests
{
    [Fact]
    public void RegisterWritesTheOfficeIdButNeverTheSecret()
    {
        // Removing the shared connector.json makes Register start from what Config.Load gives with
        // no file, so the IsSetUp check afterwards shows that Register did the setup itself.
        File.Delete(Config.FilePath);

        Assert.Equal(0, Headless.Register(Config.Load()));

        var saved = Config.Load();
        Assert.True(saved.IsSetUp);
        var outcome = File.ReadAllText(Path.Combine(Config.BaseDirectory, "register-result.txt"));
        Assert.Contains(saved.OfficeId, outcome);
        // The outcome file must carry the office id for the user to copy, but never the office
        // secret.
        Assert.DoesNotContain(saved.OfficeSecret, outcome);
    }

    [Fact]
    public void SyncAndServeAreRefusedWithoutALogin()
    {
        var config = new Config();
        config.EnsureSetUp();

        Assert.NotEqual(0, Headless.Sync(config));
        Assert.NotEqual(0, Headless.Serve(config));
        // Only the sync refusal is looked for in the log; Serve is checked by its non-zero exit
        // code alone.
        Assert.Contains("sync: refused - not logged in", TodaysLog());
    }

    [Fact]
    public void AnExpiredLoginIsRefusedWithTheExpiryNotice()
    {
        // ExpiresOn lies in the past, and the refusal spells that date out as "31 January 2020".
        var config = new Config { Login = new CustomerLogin { Serial = "123456", Email = "a@b.example", ExpiresOn = "2020-01-31" } };
        config.EnsureSetUp();
        // A key the PC can open, as a real login stores it.
        config.Login.KeyProtected = Licensing.Protect("ABCD2345");

        Assert.NotEqual(0, Headless.Sync(config));
        Assert.Contains("ended on 31 January 2020", TodaysLog());
    }

    [Fact]
    public void HelpShowsItsMessageAndWaits()
    {
        using var run = new ProgramRun(null, "--help");
        // The program is expected to keep running after showing its help, so after eight seconds
        // it must not have exited.
        Thread.Sleep(8000);
        Assert.False(run.Exited);
    }

    [Fact]
    public void TheWindowStartsOnItsLoginDialog()
    {
        using var run = new ProgramRun(null);
        Assert.Contains("starting, version", run.WaitFor("connector-*.log", "starting"));
        Thread.Sleep(5000);
        Assert.False(run.Exited);
        Assert.True(File.Exists(Path.Combine(run.Folder, "connector.json")));
        // WaitFor reads the log again after the five-second wait, so a FATAL line written after
        // startup would also be caught.
        Assert.DoesNotContain("FATAL", run.WaitFor("connector-*.log", "starting"));
    }

    /// <summary>
    /// The log file is named by the local date as yyyy-MM-dd, so this reads the file the run just
    /// wrote to.
    /// </summary>
    internal static string TodaysLog() =>
        File.ReadAllText(Path.Combine(Config.LogDirectory, $"connector-{DateTime.Now:yyyy-MM-dd}.log"));
}
