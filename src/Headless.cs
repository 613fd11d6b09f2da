using Microsoft.Data.Sqlite;
using TallyConnector.Relay;
using TallyConnector.Tally;

namespace TallyConnector;

/// <summary>
/// The command-line jobs: --register, --sync and --serve. No window; what happened goes to the log
/// (and, for --register, to a file beside connector.json), and the exit code says how it went.
/// </summary>
internal static class Headless
{
    public static int Register(Config config)
    {
        string outcome;
        var code = 0;
        try
        {
            config.EnsureSetUp();
            config.Save();
            // The office id is public; the secret behind it never leaves connector.json.
            outcome = "Registered: this PC is office " + config.OfficeId + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            outcome = "Not registered: " + ex.Message;
            code = 1;
        }

        App.Log("register: " + outcome);
        try { File.WriteAllText(Path.Combine(Config.BaseDirectory, "register-result.txt"), outcome + Environment.NewLine); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log("register: could not write the result: " + ex.Message);
            return 1;
        }
        return code;
    }

    /// <summary>One pass into books.db; 0 only when every chosen company synced.</summary>
    public static int Sync(Config config)
    {
        if (Refusal(config) is { } reason)
        {
            App.Log("sync: refused - " + reason);
            return 2;
        }

        try
        {
            var results = new SyncEngine(config, new Store(Config.StorePath)).RunAsync().GetAwaiter().GetResult();
            if (results.Count == 0) App.Log("sync: no companies chosen yet; tick them in the window");
            return results.Count > 0 && results.All(r => r.Ok) ? 0 : 1;
        }
        catch (Exception ex) when (ex is TallyRequestException or SqliteException or IOException)
        {
            App.Log("sync: FAILED " + ex.Message);
            return 1;
        }
    }

    /// <summary>Serves the phones and reads Tally on the window's timers until the process is ended, or the login stops it.</summary>
    public static int Serve(Config config)
    {
        if (Refusal(config) is { } reason)
        {
            App.Log("serve: refused - " + reason);
            return 2;
        }
        return ServeAsync(config).GetAwaiter().GetResult();
    }

    static async Task<int> ServeAsync(Config config)
    {
        var store = new Store(Config.StorePath);
        var engine = new SyncEngine(config, store);
        var link = new RelayLink(config, new PhoneService(config, store, engine));

        if (await RecheckLoginAsync(config) is { } refused)
        {
            App.Log("serve: stopped - " + refused);
            return 3;
        }

        link.Start();
        App.Log("serve: serving the phones");
        var checkedAt = DateTime.UtcNow;
        var syncedAt = DateTime.MinValue;
        try
        {
            while (true)
            {
                var login = config.Login!;
                if (login.ExpiredToday)
                {
                    App.Log("serve: stopped - " + login.ExpiredMessage);
                    return 3;
                }
                if (DateTime.UtcNow - checkedAt > TimeSpan.FromHours(24))
                {
                    checkedAt = DateTime.UtcNow;
                    if (await RecheckLoginAsync(config) is { } why)
                    {
                        App.Log("serve: stopped - " + why);
                        return 3;
                    }
                }

                try
                {
                    if (DateTime.UtcNow - syncedAt >= TimeSpan.FromMinutes(Math.Max(1, config.SyncMinutes)))
                    {
                        // Stamped before the pass, so a closed Tally is tried again on the next sync turn, not every tick.
                        syncedAt = DateTime.UtcNow;
                        await engine.RunAsync();
                    }
                    else if (config.WatchSeconds > 0)
                        await engine.WatchAsync();
                }
                catch (Exception ex) when (ex is TallyRequestException or SqliteException or IOException)
                {
                    App.Log("serve: " + ex.Message);
                }

                await Task.Delay(TimeSpan.FromSeconds(config.WatchSeconds > 0 ? config.WatchSeconds : 60));
            }
        }
        finally { await link.StopAsync(); }
    }

    /// <summary>Why this PC may not sync or serve: the same conditions that lock the window.</summary>
    static string? Refusal(Config config) =>
        !config.IsSetUp ? "this PC has no identity yet; log in once in the window"
        : config.Login is not { IsComplete: true } login ? "not logged in; log in once in the window"
        : login.ExpiredToday ? login.ExpiredMessage
        : null;

    /// <summary>Asks the server about the saved login, as the window does; null to carry on, else why to stop.</summary>
    static async Task<string?> RecheckLoginAsync(Config config)
    {
        var login = config.Login!;
        switch (await Licensing.LoginAsync(config, login.Serial, login.Email, login.Key))
        {
            case LoginResult.Ok ok:
                config.Login = ok.Login;
                config.Save();
                return ok.Login.ExpiredToday ? ok.Login.ExpiredMessage : null;
            case LoginResult.Refused refused:
                return refused.MessageWithContact;
            case LoginResult.Unreachable unreachable:
                // Being offline neither stops nor starts anything: the last answer stands.
                App.Log("serve: could not re-check the login - " + unreachable.Message + "; carrying on with the last answer");
                return null;
            default:
                return null;
        }
    }
}
