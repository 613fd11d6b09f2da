/*
 * Checks the rules for an entry sent from a phone at three points: PhoneEntry.From returns null
 * for any malformed entry, ImportXml builds Tally voucher XML that is parsed back with XDocument
 * and read element by element, and SalesNumbers.Next steps a voucher number. Receipts are built
 * with no sales plan. Invoices are built with a SalesPlan that supplies the voucher type, the
 * number, the company GST details and the party details.
 */
using System.Text.Json;
using System.Xml.Linq;
using TallyConnector.Relay;
using Xunit;

namespace DalbeLorConnector.Tests;

/// <summary>What a phone's entry must hold, how it becomes a Tally voucher, and how sales numbers step.</summary>
public class EntryRulesTests
{
    [Fact]
    public void SalesNumbersStepTheRightPart()
    {
        // Next steps the last run of digits and keeps its width: "INV/2024/15" becomes
        // "INV/2024/16", and the padded "007" becomes "008" once the spaces are trimmed.
        Assert.Equal("INV/2024/16", SalesNumbers.Next("INV/2024/15"));
        Assert.Equal("GST2-008", SalesNumbers.Next(" GST2-007 "));
        // A carry may lengthen the number, so "999" gives "1000".
        Assert.Equal("1000", SalesNumbers.Next("999"));
        // With a previous number of the same shape, the part that differs between the two is
        // stepped: "A-10-5" against "A-9-5" differ in the middle, which gives "A-11-5".
        Assert.Equal("A-11-5", SalesNumbers.Next("A-10-5", "A-9-5"));
        // A previous number of another shape gives no such hint, so the last digits are stepped
        // instead.
        Assert.Equal("A-10-6", SalesNumbers.Next("A-10-5", "B/9"));
        // A number with no digits cannot be stepped and gives the empty string.
        Assert.Equal("", SalesNumbers.Next("CASH"));
    }

    [Fact]
    public void AnEntryThatDoesNotLookLikeOneIsRejected()
    {
        // The good receipt is the baseline, and each bad case below changes one thing in it.
        const string good = """{"id":"e1","kind":"receipt","date":"2026-12-01","party":"P","account":"Cash","amount":5}""";
        Assert.NotNull(StandIn.Entry(good));
        // The cases are a missing id, a 65-character id, a capitalised kind, a day-first date, an
        // empty party, a negative amount, an empty account, an amount given as text, three null
        // fields, and sales entries with null items, no items, or no salesLedger.
        foreach (var bad in new[]
        {
            """{"kind":"receipt","date":"2026-12-01","party":"P","account":"Cash","amount":5}""",
            good.Replace("\"e1\"", "\"" + new string('x', 65) + "\""),
            good.Replace("receipt", "Receipt"),
            good.Replace("2026-12-01", "01-12-2026"),
            good.Replace("\"P\"", "\"\""),
            good.Replace("5}", "-5}"),
            good.Replace("\"Cash\"", "\"\""),
            good.Replace("5}", "\"five\"}"),
            good.Replace("\"e1\"", "null"),
            good.Replace("\"P\"", "null"),
            good.Replace("\"Cash\"", "null"),
            """{"id":"s1","kind":"sales","date":"2026-12-01","party":"P","amount":5,"salesLedger":"Sales","items":null}""",
            """{"id":"s1","kind":"sales","date":"2026-12-01","party":"P","amount":5,"salesLedger":"Sales"}""",
            """{"id":"s1","kind":"sales","date":"2026-12-01","party":"P","amount":5,"items":[{"itemName":"Nail","qty":1,"unit":"Nos","rate":5,"amount":5}]}""",
        })
            Assert.Null(PhoneEntry.From(JsonDocument.Parse(bad).RootElement));
    }

    [Fact]
    public void AReceiptBalancesAndEscapesWhatThePhoneTyped()
    {
        // The party and narration hold &, < > and quotes, so the XML is valid only if ImportXml
        // escapes them.
        var entry = StandIn.Entry("""{"id":"e1","kind":"receipt","date":"2026-12-01","party":"A & B <Traders>","account":"Cash","amount":250.5,"ref":"R9","narration":"Cash \"sale\""}""");

        var voucher = XDocument.Parse(entry.ImportXml("R & D")).Descendants("VOUCHER").Single();

        // The phone's ref is added to the narration in brackets, which gives "Cash \"sale\" [R9]".
        Assert.Equal(("Receipt", "20261201", "A & B <Traders>", "Cash \"sale\" [R9]"),
            ((string)voucher.Element("VOUCHERTYPENAME")!, (string)voucher.Element("DATE")!, (string)voucher.Element("PARTYLEDGERNAME")!, (string)voucher.Element("NARRATION")!));
        var lines = voucher.Elements("ALLLEDGERENTRIES.LIST").Select(l => ((string)l.Element("LEDGERNAME")!, (string)l.Element("ISDEEMEDPOSITIVE")!, (decimal)l.Element("AMOUNT")!)).ToList();
        // The party line carries +250.5 with ISDEEMEDPOSITIVE No, and the account line carries
        // -250.5 with Yes, so the two lines sum to zero.
        Assert.Equal([("A & B <Traders>", "No", 250.5m), ("Cash", "Yes", -250.5m)], lines);
        // With no plan, a receipt carries no voucher number.
        Assert.Null(voucher.Element("VOUCHERNUMBER"));
    }

    [Fact]
    public void AnInvoiceTakesThePlansTypeNumberAndBuyerAndABillForABillWiseParty()
    {
        var entry = StandIn.Entry("""
            {"id":"s1","kind":"sales","date":"2026-12-01","party":"Sharma Stores","amount":590,"ref":"S1","salesLedger":"Sales",
             "items":[{"itemName":"Claw Hammer","qty":2,"unit":"Nos","rate":250,"amount":500}],
             "taxes":[{"ledger":"Output CGST","amount":45},{"ledger":"Round Off","amount":-0.4}]}
            """);
        // The last argument is BillWise, which is turned off further down through a
        // with-expression.
        var party = new PartyDetails("Sharma Stores Pvt", ["3 Temple Street", "Mysuru"], "Karnataka", "29AAACS4321K1Z2", "Regular", "India", "570001", true);
        var plan = new SalesPlan("Retail Sales", "R/8", new CompanyGst("Karnataka Registration", "29ABCDE1234F1Z5", "Karnataka", "Regular"), party);

        var voucher = XDocument.Parse(entry.ImportXml("Acme Traders", "Back Store", plan)).Descendants("VOUCHER").Single();

        Assert.Equal(("Retail Sales", "R/8", "Sharma Stores Pvt"), ((string)voucher.Element("VOUCHERTYPENAME")!, (string)voucher.Element("VOUCHERNUMBER")!, (string)voucher.Element("BASICBUYERNAME")!));
        // The company's GST number from the plan is written as an attribute of GSTREGISTRATION.
        Assert.Equal("29ABCDE1234F1Z5", (string)voucher.Element("GSTREGISTRATION")!.Attribute("TAXREGISTRATION")!);
        Assert.Equal(["3 Temple Street", "Mysuru"], voucher.Element("BASICBUYERADDRESS.LIST")!.Elements().Select(a => a.Value));
        var bill = voucher.Element("LEDGERENTRIES.LIST")!.Element("BILLALLOCATIONS.LIST")!;
        // The bill is named after the plan's number, R/8, and holds the entry's amount of 590
        // negated.
        Assert.Equal(("R/8", -590m), ((string)bill.Element("NAME")!, (decimal)bill.Element("AMOUNT")!));
        Assert.Equal("Back Store", (string)voucher.Descendants("GODOWNNAME").Single());
        // The quantity is written with its unit as "2 Nos", and the rate to two decimals per unit
        // as "250.00/Nos".
        Assert.Equal(["2 Nos", "250.00/Nos"], new[] { "ACTUALQTY", "RATE" }.Select(t => (string)voucher.Descendants(t).First()));
        // Skip(1) passes over the party line. The +45 tax is written as No with 45, and the -0.4
        // round-off as Yes with -0.4.
        var taxes = voucher.Elements("LEDGERENTRIES.LIST").Skip(1).Select(l => ((string)l.Element("ISDEEMEDPOSITIVE")!, (decimal)l.Element("AMOUNT")!));
        Assert.Equal([("No", 45m), ("Yes", -0.4m)], taxes);

        // A number chosen on the phone wins over the plan's; a party not kept bill-wise gets no bill.
        var chosen = StandIn.Entry("""
            {"id":"s2","kind":"sales","date":"2026-12-01","party":"Sharma Stores","amount":500,"ref":"S2","salesLedger":"Sales","chosenNumber":"MY-1",
             "items":[{"itemName":"Claw Hammer","qty":2,"unit":"Nos","rate":250,"amount":500}]}
            """);
        // No godown is passed here, and the plan is copied with a party that is not kept
        // bill-wise.
        var plain = XDocument.Parse(chosen.ImportXml("Acme Traders", plan: plan with { Party = party with { BillWise = false } })).Descendants("VOUCHER").Single();
        Assert.Equal("MY-1", (string)plain.Element("VOUCHERNUMBER")!);
        Assert.Empty(plain.Descendants("BILLALLOCATIONS.LIST"));
    }
}
