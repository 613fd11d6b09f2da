using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TallyConnector;
using TallyConnector.Relay;
using TallyConnector.Tally;
using Xunit;

namespace DalbeLorConnector.Tests;

/// <summary>The login dialog's calls and the serving of the phones, through the relay stand-in and PhoneService.</summary>
public class RelayJobsTests
{
    [Fact]
    public async Task TheLicenceServerRefusesRegisterAndLogin()
    {
        using var relay = StandIn.Relay();
        var config = new Config { RelayUrlInFile = relay.Url };

        Assert.Equal((true, "reachable"), await Licensing.RelayReachableAsync(config));
        var login = Assert.IsType<LoginResult.Refused>(await Licensing.LoginAsync(config, "736201458", "a@b.example", "ABCD-2345"));
        Assert.Contains("cannot check a licence", login.Message);
        Assert.Contains("Email support@dalbelor.example", login.MessageWithContact);
        var registered = await Licensing.RegisterAsync(config, "736201458", "a@b.example", "Asha", "9845012345");
        Assert.False(registered.Ok);
        Assert.Contains("cannot check a licence", registered.Message);

        // FreePort returns a port that nothing is listening on, so the relay at this address is
        // unreachable.
        var closed = new Config { RelayUrlInFile = "http://127.0.0.1:" + StandIn.FreePort() };
        Assert.False((await Licensing.RelayReachableAsync(closed)).Reachable);
    }

    [Fact]
    public async Task APhoneIsServedThroughTheRelay()
    {
        using var relay = StandIn.Relay();
        var config = new Config { RelayUrlInFile = relay.Url };
        config.EnsureSetUp();
        var store = StandIn.NewStore();
        store.EnsureCompany("Acme Traders");
        var (_, secret) = store.CreateDevice("Asha's phone");
        var link = new RelayLink(config, new PhoneService(config, store, new SyncEngine(config, store)));
        link.Start();
        // The link connects in the background, so the test polls its State before sending any
        // request.
        await Until(() => link.State == RelayState.Connected);

        using var http = new HttpClient();
        async Task<(int, string)> Companies(string token)
        {
            // The phone reaches this office through the relay, with the office id in the path and
            // the device token as the bearer.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{relay.Url}/v1/office/{config.OfficeId}/companies");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var answer = await http.SendAsync(request);
            return ((int)answer.StatusCode, await answer.Content.ReadAsStringAsync());
        }
        var (status, body) = await Companies(config.OfficeId + "." + secret);
        Assert.Equal(200, status);
        Assert.Contains("\"name\":\"Acme Traders\"", body);
        // A token with the right office but an unknown secret is answered 401.
        Assert.Equal(401, (await Companies(config.OfficeId + ".not-a-device")).Item1);

        // A second connector for the same office takes the place of the first, which stands down.
        var second = new RelayLink(config, new PhoneService(config, store, new SyncEngine(config, store)));
        second.Start();
        // The first link is told why it stood down through its LastError.
        await Until(() => link.LastError == "another connector for this office is connected");
        await second.StopAsync();
        await link.StopAsync();
        Assert.Equal(RelayState.Stopped, link.State);
    }

    [Fact]
    public async Task PairingNeedsTheRelaysWordAndThisPcsSerial()
    {
        var (service, _, _) = Office();

        // Without verifiedByRelay the pairing is refused with 403, even though the serial matches.
        Assert.Equal(403, (await Handle(service, "POST", "/pair", """{"serial":"736201458","deviceName":"A"}""")).Status);
        var other = await Handle(service, "POST", "/pair", """{"serial":"111111","deviceName":"A","verifiedByRelay":true}""");
        Assert.Equal(403, other.Status);
        Assert.Contains("not logged in for that Tally serial", other.Body);

        // The serial with a dash still matches 736201458, so dashes are ignored in the comparison.
        var paired = await Handle(service, "POST", "/pair", """{"serial":"7362-01458","deviceName":"A","verifiedByRelay":true}""");
        Assert.Equal(200, paired.Status);
        var token = JsonDocument.Parse(paired.Body).RootElement.GetProperty("token").GetString();
        Assert.Equal(200, (await Handle(service, "GET", "/companies", token: token)).Status);
        // The right secret under another office id is refused with 401.
        Assert.Equal(401, (await Handle(service, "GET", "/companies", token: "elsewhere." + token!.Split('.')[1])).Status);
    }

    [Fact]
    public async Task PullRestartsFromAKeptFullSnapshotOrAsksForAResync()
    {
        var (service, store, token) = Office();
        var acme = store.EnsureCompany("Acme Traders");
        // The eight snapshots get seq 1 to 8, and only 1 and 4 are full.
        foreach (var full in new[] { true, false, false, true, false, false, false, false })
            store.Accept(new CompanySnapshot { Company = "Acme Traders", IsFull = full, LedgerBalances = [new("Cash", 1m)] });
        Assert.Equal(200, (await Handle(service, "POST", "/ack", $$"""{"company":{{acme}},"seq":8}""", token)).Status);
        Age(store);
        // Once every snapshot is aged and 8 is acknowledged, Prune removes three, seq 1 to 3,
        // which keeps the full snapshot at 4 as the new start.
        Assert.Equal(3, store.Prune(acme));

        // A phone still at seq 1 can no longer go on from it, so it is told to reset and is sent
        // the run 4 to 8, which starts at the kept full snapshot.
        var pull = JsonDocument.Parse((await Handle(service, "GET", "/pull", token: token, query: ("company", $"{acme}"), since: "1")).Body).RootElement;
        Assert.True(pull.GetProperty("resetFirst").GetBoolean());
        Assert.Equal([4L, 5, 6, 7, 8], pull.GetProperty("snapshots").EnumerateArray().Select(s => s.GetProperty("seq").GetInt64()));

        // The second company holds one snapshot with IsFull left unset, so a phone starting from 0
        // has no full snapshot to begin from and is asked to resync.
        store.Accept(new CompanySnapshot { Company = "Bharat Hardware", LedgerBalances = [new("Cash", 1m)] });
        var bharat = store.EnsureCompany("Bharat Hardware");
        var resync = JsonDocument.Parse((await Handle(service, "GET", "/pull", token: token, query: ("company", $"{bharat}"), since: "0")).Body).RootElement;
        Assert.True(resync.GetProperty("resyncRequired").GetBoolean());
        Assert.Equal(0, resync.GetProperty("snapshots").GetArrayLength());
        // A company id that is not a number is answered 400.
        Assert.Equal(400, (await Handle(service, "GET", "/pull", token: token, query: ("company", "x"))).Status);
    }

    [Fact]
    public async Task AckAndHistoryCheckWhatThePhoneSent()
    {
        var (service, store, token) = Office();
        var acme = store.EnsureCompany("Acme Traders");

        // A company id sent as a JSON string is answered 400, and an unknown numeric id is
        // answered 404.
        Assert.Equal(400, (await Handle(service, "POST", "/ack", """{"company":"1","seq":2}""", token)).Status);
        Assert.Equal(404, (await Handle(service, "POST", "/ack", """{"company":99,"seq":2}""", token)).Status);
        // A range whose end comes before its start is refused, and so is the ordered but longer
        // range on the next line.
        Assert.Equal(400, (await Handle(service, "POST", "/history", $$"""{"company":{{acme}},"from":"2026-05-01","to":"2026-04-01"}""", token)).Status);
        Assert.Equal(400, (await Handle(service, "POST", "/history", $$"""{"company":{{acme}},"from":"2025-01-01","to":"2026-04-01"}""", token)).Status);
        Assert.Equal(404, (await Handle(service, "POST", "/history", """{"company":99,"from":"2026-04-01","to":"2026-05-01"}""", token)).Status);
        // Acme is in the store but not chosen on this PC, so Tally is not asked.
        var notChosen = await Handle(service, "POST", "/history", $$"""{"company":{{acme}},"from":"2026-04-01","to":"2026-05-01"}""", token);
        Assert.Contains("\"accepted\":false", notChosen.Body);
    }

    [Fact]
    public async Task EntriesAreStagedAndTheSalesSetupComesFromTally()
    {
        using var tally = StandIn.Tally();
        var (service, store, token) = Office(tally.Url);
        var acme = store.EnsureCompany("Acme Traders");
        var batch = $$"""
            {"company":{{acme}},"entries":[
              {"id":"good","kind":"receipt","date":"2026-12-01","party":"Sharma Stores","account":"Cash","amount":100,"ref":"G"},
              {"id":"bad","kind":"receipt","date":"2026-12-01","party":"Sharma Stores","account":"Cash","amount":0}]}
            """;

        // The zero-amount entry is rejected on its own, while the good entry in the same batch is
        // still accepted.
        var sent = JsonDocument.Parse((await Handle(service, "POST", "/entries", batch, token)).Body).RootElement;
        Assert.Equal(["good"], sent.GetProperty("accepted").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(["bad"], sent.GetProperty("rejected").EnumerateArray().Select(e => e.GetString()));
        // An accepted entry stays pending, since it has only been staged and not yet posted.
        Assert.Equal("pending", sent.GetProperty("statuses")[0].GetProperty("status").GetString());

        var setup = await Handle(service, "GET", "/entries", token: token, query: ("company", $"{acme}"), setup: "sales");
        var types = JsonDocument.Parse(setup.Body).RootElement.GetProperty("salesSetup").GetProperty("voucherTypes");
        // The names are sorted before comparing, because the reply's order is not relied on.
        Assert.Equal(["Retail Sales", "Sales"], types.EnumerateArray().Select(t => t.GetProperty("name").GetString()).OrderBy(n => n));
    }

    /// <summary>A set-up PC logged in for the sample licence's serial, with a store of its own and a phone paired.</summary>
    static (PhoneService Service, Store Store, string Token) Office(string tallyUrl = "http://127.0.0.1:1")
    {
        // By default Tally points at port 1, where nothing listens. The serial is the one that the
        // pairing test sends.
        var config = new Config { TallyUrl = tallyUrl, Login = new CustomerLogin { Serial = "736201458" } };
        config.EnsureSetUp();
        var store = StandIn.NewStore();
        return (new PhoneService(config, store, new SyncEngine(config, store)), store, config.OfficeId + "." + store.CreateDevice("Asha's phone").Secret);
    }

    static Task<PhoneService.Reply> Handle(PhoneService service, string method, string path, string? body = null, string? token = null,
        (string, string)? query = null, string? since = null, string? setup = null)
    {
        var q = new Dictionary<string, string>();
        if (query is { } pair) q[pair.Item1] = pair.Item2;
        if (since is not null) q["since"] = since;
        if (setup is not null) q["setup"] = setup;
        // The method, path, query, body and token go straight into HandleAsync, with no
        // cancellation.
        return service.HandleAsync(method, path, q, body is null ? null : JsonDocument.Parse(body).RootElement, token, CancellationToken.None);
    }

    /// <summary>Makes every kept snapshot older than the retention age.</summary>
    internal static void Age(Store store)
    {
        // The store's SQLite file is opened directly, beside the Store object.
        using var c = new SqliteConnection("Data Source=" + store.Path);
        c.Open();
        using var cmd = c.CreateCommand();
        // Putting every pushed_at 30 days back makes each kept snapshot old enough for Prune to
        // consider.
        cmd.CommandText = "UPDATE snapshots SET pushed_at = datetime('now', '-30 days')";
        cmd.ExecuteNonQuery();
    }

    static async Task Until(Func<bool> condition)
    {
        // Up to 100 checks, 200 ms apart, and then one last check that fails the test if the
        // condition still does not hold.
        for (var waited = 0; waited < 100 && !condition(); waited++) await Task.Delay(200);
        Assert.True(condition());
    }
}
