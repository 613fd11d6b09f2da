/*
 * Unit checks of how Tally's text is read and written: field values through TallyValue, XML repair
 * through TallyClient.Parse, groups, ledgers, vouchers and bills through TallyReader, and request
 * XML from TallyRequests. Most tests build small XML in place, with Node making one ROW of fields
 * and Doc wrapping fragments in an ENVELOPE root. The readers' sign rules differ: groups and
 * ledgers negate Tally's raw balance by default so debits are positive, and flipSign keeps it raw,
 * while bills keep the raw sign by default.
 */
using System.Xml.Linq;
using TallyConnector.Tally;
using Xunit;

namespace DalbeLorConnector.Tests;

/// <summary>How Tally's text is read: values, repaired XML, rows, and the requests sent.</summary>
public class TallyRulesTests
{
    /// <summary>
    /// Each pair becomes a child element of one ROW, the shape TallyValue reads a named field from.
    /// </summary>
    static XElement Node(params (string Name, string Value)[] fields) =>
        new("ROW", fields.Select(f => new XElement(f.Name, f.Value)));

    /// <summary>
    /// The ENVELOPE root lets several sibling fragments parse as one document.
    /// </summary>
    static XDocument Doc(string xml) => XDocument.Parse("<ENVELOPE>" + xml + "</ENVELOPE>");

    [Fact]
    public void ValuesReadAmountsDatesPeriodsQuantitiesAndRates()
    {
        decimal Num(string text) => TallyValue.Num(Node(("V", text)), "V");
        // Grouping commas are dropped; "Dr" keeps the value positive.
        Assert.Equal(125000.50m, Num("1,25,000.50 Dr"));
        // "Cr" negates the value.
        Assert.Equal(-500m, Num("500 Cr"));
        Assert.Equal(-12.5m, Num("-12.5"));
        // Amounts round to two places with a midpoint going away from zero: 10.005 becomes 10.01.
        Assert.Equal(10.01m, Num("10.005"));
        // Text that isn't a number reads as 0.
        Assert.Equal(0m, Num("nil"));
        // SignedAmount negates the AMOUNT field, so 100 becomes -100.
        Assert.Equal(-100m, TallyValue.SignedAmount(Node(("AMOUNT", "100"))));

        DateOnly? Date(string text) => TallyValue.Date(Node(("D", text)), "D");
        // Compact, ISO with time, day-month with a two-digit year, and long month names all read
        // as dates.
        Assert.Equal(new DateOnly(2025, 4, 1), Date("20250401"));
        Assert.Equal(new DateOnly(2025, 4, 1), Date("2025-04-01T00:00:00"));
        Assert.Equal(new DateOnly(2025, 4, 1), Date("1-Apr-25"));
        Assert.Equal(new DateOnly(2024, 4, 15), Date("15 April 2024"));
        // An impossible day or an unknown month gives null rather than a guess.
        Assert.Null(Date("31-Apr-2025"));
        Assert.Null(Date("1-Foo-2025"));

        int Days(string text) => TallyValue.CreditDays(Node(("C", text)), "C");
        // A month counts as 30 days and a week as 7; an empty field gives 0.
        Assert.Equal((15, 60, 21, 0), (Days("15 Days"), Days("2 Months"), Days("3 Weeks"), Days("")));

        // Padding and commas are removed, and the unit is split off the quantity.
        Assert.Equal((1250.5m, "kg"), TallyValue.QtyUnit(Node(("Q", " 1,250.500 kg")), "Q"));
        // The rate drops its "/unit" part and its sign, then rounds: 12.345 becomes 12.35.
        Assert.Equal(12.35m, TallyValue.Rate(Node(("R", "-12.345/Nos")), "R"));
    }

    [Fact]
    public void ParseRepairsWhatTallySendsBroken()
    {
        // Parse wraps the text in a PPWRAP root, keeps a bare ampersand as text, strips control
        // characters whether raw or written as character references, still decodes ordinary
        // references, and reads a prefixed name such as UDF:Z under its local name.
        var doc = TallyClient.Parse("<ENVELOPE><N>M/s A & B</N><X>a\u0001b</X><Y>c&#4;d&#x41;</Y><UDF:Z>z</UDF:Z></ENVELOPE>");

        Assert.Equal("PPWRAP", doc.Root!.Name.LocalName);
        var envelope = doc.Root.Element("ENVELOPE")!;
        Assert.Equal("M/s A & B", envelope.Element("N")!.Value);
        Assert.Equal("ab", envelope.Element("X")!.Value);
        Assert.Equal("cdA", envelope.Element("Y")!.Value);
        Assert.Equal("z", envelope.Elements().Single(e => e.Name.LocalName == "Z").Value);
        // Tags that really do not match still fail, as TallyRequestException.
        Assert.Throws<TallyRequestException>(() => TallyClient.Parse("<A><B></A>"));
    }

    [Fact]
    public async Task TheClientTurnsTallysRefusalsAndSilenceIntoOneException()
    {
        using var tally = StandIn.Tally();
        var client = new TallyClient(tally.Url, TimeSpan.FromSeconds(10));
        // A refusal from Tally becomes an exception whose message names the request and quotes
        // Tally's reason.
        var refused = await Assert.ThrowsAsync<TallyRequestException>(() => client.PostAsync(TallyRequests.Groups("No Such Co"), "groups"));
        Assert.Equal("Tally rejected the groups request: Company 'No Such Co' is not open", refused.Message);

        // A port with nothing listening stands in for Tally being closed.
        var closed = new TallyClient("http://127.0.0.1:" + StandIn.FreePort(), TimeSpan.FromSeconds(10));
        Assert.StartsWith("Could not reach Tally", (await Assert.ThrowsAsync<TallyRequestException>(() => closed.PostAsync("<ENVELOPE/>", "ping"))).Message);
        // PingAsync reports an unreachable Tally as false instead of throwing.
        Assert.False(await closed.PingAsync());
    }

    [Fact]
    public void GroupsResolveToTheirPrimaryGroupAndFlipTheirSign()
    {
        // Tally's root sentinel, "&#4; Primary", reaches the reader through the client's repair.
        var doc = TallyClient.Parse("<ENVELOPE>" + """
            <GROUP NAME="Assets"><PARENT>&#4; Primary</PARENT><CLOSINGBALANCE>-100</CLOSINGBALANCE></GROUP>
            <GROUP NAME="Debtors"><PARENT>Assets</PARENT></GROUP>
            <GROUP NAME="Retail"><PARENT>Debtors</PARENT></GROUP>
            <GROUP NAME="Stray"><PARENT>Nowhere</PARENT></GROUP>
            <GROUP NAME="Loop"><PARENT>Loop</PARENT></GROUP>
            <GROUP NAME="Later"><PARENT>Earlier</PARENT></GROUP>
            """ + "</ENVELOPE>");
        var groups = TallyReader.Groups(doc);
        // The extra map supplies primary groups for parents missing from the list, which is how
        // "Later" resolves through "Earlier".
        TallyReader.ResolvePrimaryGroups(groups, new() { ["Earlier"] = "Assets" });

        // "Retail" climbs through "Debtors" to "Assets"; a group with an unknown parent keeps its
        // own name, and a group that is its own parent ends at itself instead of looping.
        Assert.Equal(["Assets", "Assets", "Assets", "Stray", "Loop", "Assets"], groups.Select(g => g.PrimaryGroup));
        // A raw -100 is stored as 100 by default; flipSign keeps -100.
        Assert.Equal(100m, groups[0].ClosingBalance);
        Assert.Equal(-100m, TallyReader.Groups(doc, flipSign: true)[0].ClosingBalance);
    }

    [Fact]
    public void LedgersTakeTheirGroupsPrimaryAndStoreDebitsPositive()
    {
        var doc = Doc("""
            <LEDGER NAME="Bank"><PARENT>Bank Accounts</PARENT><CLOSINGBALANCE>-150.00</CLOSINGBALANCE><BILLCREDITPERIOD>2 Months</BILLCREDITPERIOD></LEDGER>
            <LEDGER NAME="Profit"><PARENT>Primary</PARENT></LEDGER>
            <LEDGER NAME="Odd"><PARENT>Unknown Group</PARENT></LEDGER>
            """);
        // The map gives each parent group's primary group.
        var ledgers = TallyReader.Ledgers(doc, new() { ["Bank Accounts"] = "Current Assets" });

        // A ledger directly under Primary takes its own name, and one under an unmapped group
        // takes that group's name.
        Assert.Equal(["Current Assets", "Profit", "Unknown Group"], ledgers.Select(l => l.PrimaryGroup));
        // -150.00 is stored as 150, and "2 Months" gives 60 credit days.
        Assert.Equal((150m, 60), (ledgers[0].ClosingBalance, ledgers[0].CreditDays));
        Assert.Equal(-150m, TallyReader.Ledgers(doc, [], flipSign: true)[0].ClosingBalance);
    }

    [Fact]
    public void VouchersBalanceFromTheirItemsAndKeepTheLastCopyOfEach()
    {
        var doc = Doc("""
            <VOUCHER><GUID>g1</GUID><DATE>20261120</DATE><VOUCHERNUMBER>1</VOUCHERNUMBER></VOUCHER>
            <VOUCHER VCHTYPE="Retail Sales"><GUID>g1</GUID><DATE>20261120</DATE><VOUCHERNUMBER>2</VOUCHERNUMBER>
              <LEDGERENTRIES.LIST><LEDGERNAME>Party</LEDGERNAME><AMOUNT>-118.00</AMOUNT></LEDGERENTRIES.LIST>
              <LEDGERENTRIES.LIST><LEDGERNAME>Tax</LEDGERNAME><AMOUNT>18.00</AMOUNT></LEDGERENTRIES.LIST>
              <ALLINVENTORYENTRIES.LIST><STOCKITEMNAME>Nail</STOCKITEMNAME><ACTUALQTY>2 Nos</ACTUALQTY><AMOUNT>50.00</AMOUNT>
                <ACCOUNTINGALLOCATIONS.LIST><LEDGERNAME>Sales</LEDGERNAME><AMOUNT>33.333</AMOUNT></ACCOUNTINGALLOCATIONS.LIST></ALLINVENTORYENTRIES.LIST>
              <ALLINVENTORYENTRIES.LIST><STOCKITEMNAME>Nail</STOCKITEMNAME><AMOUNT>50.00</AMOUNT>
                <ACCOUNTINGALLOCATIONS.LIST><LEDGERNAME>Sales</LEDGERNAME><AMOUNT>66.667</AMOUNT></ACCOUNTINGALLOCATIONS.LIST></ALLINVENTORYENTRIES.LIST>
              <INVENTORYENTRIES.LIST><STOCKITEMNAME>Nail</STOCKITEMNAME><ACTUALQTY>2 Nos</ACTUALQTY><AMOUNT>50.00</AMOUNT>
                <ACCOUNTINGALLOCATIONS.LIST><LEDGERNAME>Sales</LEDGERNAME><AMOUNT>33.333</AMOUNT></ACCOUNTINGALLOCATIONS.LIST></INVENTORYENTRIES.LIST>
            </VOUCHER>
            <VOUCHER><GUID>g2</GUID><VOUCHERNUMBER>no date</VOUCHERNUMBER></VOUCHER>
            """);
        // Both g1 copies share a GUID and only the later one is kept; the g2 voucher has no date
        // and is dropped; the map gives the voucher type's parent.
        var voucher = Assert.Single(TallyReader.Vouchers(doc, new() { ["Retail Sales"] = "Sales" }));

        Assert.Equal(("2", "Retail Sales", "Sales"), (voucher.VoucherNumber, voucher.VoucherType, voucher.VoucherTypeParent));
        // Ledger amounts are negated (-118 to 118, 18 to -18); allocations under
        // ALLINVENTORYENTRIES are summed per ledger, 33.333 plus 66.667 giving -100; the
        // INVENTORYENTRIES copy is not counted again.
        Assert.Equal([("Party", 118m), ("Tax", -18m), ("Sales", -100m)], voucher.Entries.Select(e => (e.LedgerName, e.Amount)));
        // 118 is the debit side, which equals the credit side of 18 plus 100.
        Assert.Equal(118m, voucher.Amount);
        // The quantity gives the direction; without one the voucher type does.
        Assert.Equal([1, -1], voucher.Items.Select(i => i.Direction));
        // A negative quantity gives -1 whatever the type; with no quantity, a Purchase gives 1, a
        // type containing "rejections in" gives 1 despite padding and case, and a Journal gives 0.
        Assert.Equal((-1, 1, 1, 0), (TallyReader.StockDirection(-2, "Purchase"), TallyReader.StockDirection(0, "Purchase"),
            TallyReader.StockDirection(0, " rejections in "), TallyReader.StockDirection(0, "Journal")));
    }

    [Fact]
    public void BillsCarryTheirDueDateAndOnlyOpenOnesCount()
    {
        var doc = Doc("""
            <BILLS NAME="INV-1"><PARENT>Sharma Stores</PARENT><BILLDATE>20261105</BILLDATE><CLOSINGBALANCE>-500</CLOSINGBALANCE><BILLCREDITPERIOD>30 Days</BILLCREDITPERIOD></BILLS>
            <BILLS NAME="INV-2"><PARENT>Sharma Stores</PARENT><BILLDATE>20261105</BILLDATE><CLOSINGBALANCE>0</CLOSINGBALANCE></BILLS>
            <BILLS NAME="INV-3"><PARENT>Sharma Stores</PARENT><CLOSINGBALANCE>10</CLOSINGBALANCE></BILLS>
            """);
        // INV-2 has a zero balance and is left out.
        var bills = TallyReader.Bills(doc);

        Assert.Equal(["INV-1", "INV-3"], bills.Select(b => b.BillName));
        // The due date is the bill date plus the 30-day credit period, and the balance keeps
        // Tally's raw sign.
        Assert.Equal((new DateOnly(2026, 12, 5), -500m), (bills[0].DueDate!.Value, bills[0].ClosingAmount));
        // A bill without a date gets no due date.
        Assert.Null(bills[1].DueDate);
        // With flipSign the bill balance is negated, the opposite of the ledger and group readers.
        Assert.Equal(500m, TallyReader.Bills(doc, flipSign: true)[0].ClosingAmount);
    }

    [Fact]
    public void TheCompanyGstinIsTheOneMostVouchersCarry()
    {
        var doc = Doc("""
            <VOUCHER><CMPGSTIN>29ABCDE1234F1Z5</CMPGSTIN></VOUCHER>
            <VOUCHER><CMPGSTIN>27ABCDE1234F1Z5</CMPGSTIN></VOUCHER>
            <VOUCHER><CMPGSTIN>27ABCDE1234F1Z5</CMPGSTIN></VOUCHER>
            <VOUCHER><CMPGSTIN>27ABC</CMPGSTIN></VOUCHER>
            <VOUCHER><CMPGSTIN>27ABC</CMPGSTIN></VOUCHER>
            <VOUCHER><CMPGSTIN>27ABC</CMPGSTIN></VOUCHER>
            """);
        // The short value appears most often but is not counted, since it lacks the full length;
        // among the full-length values, the one on two vouchers wins.
        Assert.Equal("27ABCDE1234F1Z5", TallyReader.CompanyGstinFromVouchers(doc));
        // With no GSTIN on any voucher, the result is an empty string.
        Assert.Equal("", TallyReader.CompanyGstinFromVouchers(Doc("<VOUCHER/>")));
    }

    [Fact]
    public void RequestsSendDatesInBothFormsAndRefuseAQuotedName()
    {
        // The dates go out twice, as compact values in the static variables and as d-MMM-yyyy
        // inside the filter formula, with the formula's comparison signs and the company name
        // escaped for XML.
        var vouchers = TallyRequests.Vouchers("R & D", new DateOnly(2026, 4, 1), new DateOnly(2026, 12, 13));
        Assert.Contains("<SVFROMDATE TYPE=\"Date\">20260401</SVFROMDATE>", vouchers);
        Assert.Contains("<SVTODATE TYPE=\"Date\">20261213</SVTODATE>", vouchers);
        Assert.Contains("$Date &gt;= $$Date:\"1-Apr-2026\" AND $Date &lt;= $$Date:\"13-Dec-2026\"", vouchers);
        Assert.Contains("<SVCURRENTCOMPANY>R &amp; D</SVCURRENTCOMPANY>", vouchers);

        // A party name holding a double quote is refused with null, since the name goes inside a
        // quoted formula.
        Assert.Null(TallyRequests.PartyLedger("Acme", "The \"Best\" Shop"));
        // The quotes around a plain name appear as escaped entities in the request.
        Assert.Contains("$Name = &quot;Sharma Stores&quot;", TallyRequests.PartyLedger("Acme", "Sharma Stores"));
    }
}
