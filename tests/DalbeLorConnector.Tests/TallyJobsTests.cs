using System.Text.Json;
using TallyConnector;
using TallyConnector.Tally;
using Xunit;

namespace DalbeLorConnector.Tests;

/// <summary>Sync, Accept into Tally and the probe, each run against the Tally stand-in.</summary>
public class TallyJobsTests
{
    const string Acme = "Acme Traders";

    [Fact]
    public async Task SyncKeepsAFullSnapshotThenADeltaCarryingTheNewVoucher()
    {
        using var tally = StandIn.Tally();
        var (config, store) = tally.Office();
        var engine = new SyncEngine(config, store);
        Assert.Equal(["Acme Traders", "Bharat Hardware"], (await engine.ListCompaniesAsync()).Select(c => c.Name));

        // One result per configured company; only one is configured here.
        var first = Assert.Single(await engine.RunAsync());
        Assert.True(first.Ok, first.Message);
        var companyId = store.Companies().Single().Id;
        // Pulling from 0 gives seq 1, the full snapshot.
        var full = Data(store, companyId, 0);
        Assert.True(full.GetProperty("isFull").GetBoolean());
        // The group's primary group is resolved up its parent chain, not copied from its direct
        // parent.
        Assert.Equal("Current Assets", Row(full, "groups", "Retail Customers").GetProperty("primaryGroup").GetString());
        // Debit-positive: 150,000 opening plus the 5,000 receipt into the bank.
        Assert.Equal(155000m, Row(full, "ledgers", "HDFC Bank").GetProperty("closingBalance").GetDecimal());
        // The item has no rate of its own and takes its stock group's parent's 18%.
        Assert.Equal(18m, Row(full, "stockItems", "Wood Screws Box").GetProperty("gstRate").GetDecimal());
        Assert.Equal(4, full.GetProperty("bills").GetArrayLength());
        Assert.Equal(6, full.GetProperty("vouchers").GetArrayLength());
        // Right after a full run, a watch finds no change and stores nothing.
        Assert.Empty(await engine.WatchAsync());

        var receipt = StandIn.Entry($$"""{"id":"w1","kind":"receipt","date":"{{StandIn.Today}}","party":"Sharma Stores","account":"Cash","amount":1000,"ref":"W-1"}""");
        // The voucher goes straight into Tally, past the engine, so only a watch can notice it.
        await engine.Tally.PostAsync(receipt.ImportXml(Acme), "import");
        Assert.Single(await engine.WatchAsync());
        // A second watch finds nothing, so the change is stored once.
        Assert.Empty(await engine.WatchAsync());

        var delta = Data(store, companyId, 1);
        Assert.False(delta.GetProperty("isFull").GetBoolean());
        // The entry's ref is carried in brackets in the voucher's narration.
        Assert.Contains(delta.GetProperty("vouchers").EnumerateArray(), v => v.GetProperty("narration").GetString() == "[W-1]");
        Assert.Equal(17000m, Row(delta, "ledgerBalances", "Sharma Stores").GetProperty("closing").GetDecimal());

        // RequestHistory returns at once; the month's history lands later as seq 3, so Data is
        // told to wait for it.
        Assert.True(engine.RequestHistory(Acme, new DateOnly(2026, 11, 1), new DateOnly(2026, 11, 30)));
        var history = Data(store, companyId, 2, wait: true);
        // Only the two invoices dated inside the requested month come back.
        Assert.Equal(["INV-0041", "INV-0042"], history.GetProperty("vouchers").EnumerateArray().Select(v => v.GetProperty("voucherNumber").GetString()).OrderBy(n => n));
    }

    [Fact]
    public async Task AcceptPostsAReceiptOnceAndPassesOnTallysRefusal()
    {
        using var tally = StandIn.Tally();
        var (config, store) = tally.Office();
        var engine = new SyncEngine(config, store);
        var receipt = StandIn.Entry($$"""{"id":"r1","kind":"receipt","date":"{{StandIn.Today}}","party":"Sharma Stores","account":"HDFC Bank","amount":2500,"ref":"R-1"}""");

        var posted = await engine.PostEntryAsync(Acme, receipt, CancellationToken.None);
        Assert.True(posted.Ok, posted.Error);
        Assert.Equal("2", posted.VoucherNumber);   // Receipt 1 is in the books already

        // Posting the same entry again gives the same voucher number, and the voucher query below
        // shows that Tally still holds only one voucher carrying its ref.
        var again = await engine.PostEntryAsync(Acme, receipt, CancellationToken.None);
        Assert.Equal((true, "2"), (again.Ok, again.VoucherNumber));
        var today = DateOnly.FromDateTime(DateTime.Today);
        var vouchers = TallyReader.Vouchers(await engine.Tally.PostAsync(TallyRequests.Vouchers(Acme, today, today), "vouchers"), []);
        Assert.Single(vouchers, v => v.Narration.Contains("[R-1]"));

        // The bank ledger named here does not exist in the books, so Tally refuses the voucher.
        var stray = StandIn.Entry($$"""{"id":"r2","kind":"payment","date":"{{StandIn.Today}}","party":"Krishna Suppliers","account":"No Such Bank","amount":10,"ref":"R-2"}""");
        var refused = await engine.PostEntryAsync(Acme, stray, CancellationToken.None);
        Assert.False(refused.Ok);
        // Tally's own error text is passed on in Error.
        Assert.Contains("Ledger 'No Such Bank' does not exist", refused.Error);
    }

    [Fact]
    public async Task AcceptPlansASalesInvoiceWithTallysNextNumberAndTheBuyer()
    {
        using var tally = StandIn.Tally();
        var (config, store) = tally.Office();
        var engine = new SyncEngine(config, store);
        string Invoice(string id, string chosen) => $$"""
            {"id":"{{id}}","kind":"sales","date":"{{StandIn.Today}}","party":"Sharma Stores","amount":590,"ref":"{{id}}",
             "salesLedger":"Sales","chosenNumber":"{{chosen}}",
             "items":[{"itemName":"Claw Hammer","qty":2,"unit":"Nos","rate":250,"amount":500}],
             "taxes":[{"ledger":"Output CGST","amount":45},{"ledger":"Output SGST","amount":45}]}
            """;
        // An invoice with a chosen number is posted under that number.
        Assert.Equal("T/100", (await engine.PostEntryAsync(Acme, StandIn.Entry(Invoice("S-1", "T/100")), CancellationToken.None)).VoucherNumber);

        // A blank chosen number leaves the number to the plan.
        var entry = StandIn.Entry(Invoice("S-2", ""));
        var plan = (await engine.PlanSalesAsync(Acme, entry, CancellationToken.None))!;
        // The plan takes the next number after the one just used, T/100 to T/101.
        Assert.Equal(("Sales", "T/101"), (plan.VoucherType, plan.Number));
        // The buyer's GSTIN, bill-wise flag and address lines are filled in from the party's
        // ledger.
        Assert.Equal(("29AAACS4321K1Z2", true), (plan.Party.Gstin, plan.Party.BillWise));
        Assert.Equal(["3 Temple Street", "Mysuru"], plan.Party.Address);

        // Passing the plan posts the invoice under the planned number.
        var posted = await engine.PostEntryAsync(Acme, entry, CancellationToken.None, plan);
        Assert.True(posted.Ok, posted.Error);
        Assert.Equal("T/101", posted.VoucherNumber);
    }

    [Fact]
    public void ProbeWritesTheReportAndTheFieldsFile()
    {
        using var tally = StandIn.Tally();
        // Under Mono the shell cannot open the report, so Probe ends on a message box: a display is needed,
        // and the run is stopped once the files are written.
        using var run = new ProgramRun($$"""{"TallyUrl":"{{tally.Url}}","Companies":["Acme Traders"]}""", "--probe");

        // The report is read once it holds the given text, which comes near its end.
        var report = run.WaitFor("probe-*.txt", "Three numbers decide");

        Assert.Contains("ping                OK", report);
        Assert.Contains("companies           2", report);
        Assert.Contains("licence             Gold", report);
        Assert.Contains("groups              12 in 6 primary groups, 0 unresolved", report);
        // The three tokens after "vouchers" vary from run to run, so a pattern is matched rather
        // than a fixed line.
        Assert.Matches(@"vouchers \S+ \S+ \S+ +6 vouchers, 18 ledger lines, 4 stock lines, 0 unbalanced", report);
        Assert.Contains("BankAccHolderName", run.WaitFor("fields-*.txt", "BankAccHolderName"));
    }

    /// <summary>The snapshot that follows `since` in a pull, as the phone receives it.</summary>
    static JsonElement Data(Store store, long companyId, long since, bool wait = false)
    {
        // Only when asked to wait: polls up to 60 times at 250 ms, about 15 seconds, until the
        // company's seq passes `since`.
        for (var tries = 0; wait && tries < 60 && store.Company(companyId)!.Seq <= since; tries++) Thread.Sleep(250);
        // Throws if the company is unknown or the pull is empty; the first snapshot is the one
        // straight after `since`.
        return JsonDocument.Parse(store.Pull(companyId, since)!.Snapshots.First().Json).RootElement;
    }

    /// <summary>
    /// Single throws unless exactly one element in the list has that name.
    /// </summary>
    static JsonElement Row(JsonElement snapshot, string list, string name) =>
        snapshot.GetProperty(list).EnumerateArray().Single(r => r.GetProperty("name").GetString() == name);
}
