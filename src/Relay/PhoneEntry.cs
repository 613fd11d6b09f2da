using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TallyConnector.Relay;

/// <summary>An entry captured offline on the phone.
///
/// <see cref="From"/> rejects anything that does not even look like an entry, and
/// <see cref="ImportXml"/> turns an accepted one into a Tally import envelope.</summary>
public sealed class PhoneEntry
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public string Id { get; init; } = string.Empty;

    /// <summary>One of <c>receipt</c>, <c>payment</c>, <c>sales</c>.</summary>
    public string Kind { get; init; } = string.Empty;

    public string Date { get; init; } = string.Empty; // yyyy-MM-dd
    public string Party { get; init; } = string.Empty;
    public string Account { get; init; } = string.Empty; // receipt/payment only
    public decimal Amount { get; init; }
    public string Narration { get; init; } = string.Empty;
    public List<Item> Items { get; init; } = new();
    public string SalesLedger { get; init; } = string.Empty; // sales only
    /// <summary>A duty/charge ledger and how much it moves the bill (signed), already decided on
    /// the phone.</summary>
    public List<Line> Taxes { get; init; } = new();

    /// <summary>The invoice type when the phone picked a non-default one. Empty means "whatever
    /// the plan says, else Sales".</summary>
    public string VoucherType { get; init; } = string.Empty;

    public string Ref { get; init; } = string.Empty;
    public string ExpectedNumber { get; init; } = string.Empty;
    public string ChosenNumber { get; init; } = string.Empty;
    public bool MadeOffline { get; init; } = true;

    /// <summary>
    /// Returns null for anything unusable, never throws on bad JSON, so one bad entry in a batch
    /// cannot stop the others.
    /// </summary>
    public static PhoneEntry? From(JsonElement element)
    {
        try
        {
            // `element` came off the wire and is already a fully materialised DOM - deserialising
            // from the element avoids round-tripping through a string.
            if (element.Deserialize<PhoneEntry>(JsonOptions) is not { } e)
                return null;
            // Ids are 1 to 64 characters; an absent id stays empty and is rejected here, and an
            // explicit null is rejected the same way.
            if (e.Id is not { Length: > 0 and <= 64 })
                return null;
            // Kind is matched case-sensitively, so "Sales" is rejected even though property names
            // are read case-insensitively.
            if (e.Kind is not ("receipt" or "payment" or "sales"))
                return null;
            // ImportXml parses Date again with ParseExact, which is only safe because entries pass
            // this check first.
            if (!DateOnly.TryParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return null;
            // Zero and negative amounts are both rejected; the sign of each ledger line is set by
            // the kind, not by the amount.
            if (e.Party is not { Length: > 0 } || e.Amount <= 0)
                return null;
            if (e.IsMoney && e.Account is not { Length: > 0 })
                return null;
            // A sales entry needs at least one item and a sales ledger.
            return !e.IsMoney && (e.Items is not { Count: > 0 } || e.SalesLedger is not { Length: > 0 }) ? null : e;
        }
        catch (JsonException) { return null; }
    }

    public bool IsMoney => Kind is "receipt" or "payment";
    /// <summary>
    /// True when any item row would fall back to the default godown in ImportXml.
    /// </summary>
    public bool NeedsGodown => !IsMoney && Items.Any(i => string.IsNullOrWhiteSpace(i.Godown));

    public sealed record Item(
        string ItemName, decimal Qty, string Unit, decimal Rate, decimal Amount, string Godown = "");

    /// <summary>An extra ledger line beyond the items - a tax, a rounding adjustment, freight,
    /// anything a signed amount on one ledger can express.</summary>
    public sealed record Line(string Ledger, decimal Amount);

    public string Summary => Kind switch
    {
        "receipt" => $"Receipt from {Party} into {Account}",
        "payment" => $"Payment to {Party} from {Account}",
        _ => $"Sales invoice to {Party}, {Items.Count} item{(Items.Count == 1 ? "" : "s")}",
    };

    /// <summary>
    /// The reference is always appended so the voucher can be traced back to the entry; for
    /// example, narration "Cash sale" with Ref "A1" gives "Cash sale [A1]", and a blank narration
    /// gives "[A1]".
    /// </summary>
    public string NarrationForTally =>
        Narration.Trim().Length == 0 ? $"[{Ref}]" : $"{Narration.Trim()} [{Ref}]";

    /// <summary>
    /// Escapes the five XML special characters; Escape returns null for null input, hence the
    /// fallback to empty.
    /// </summary>
    private static string Esc(string s) => SecurityElement.Escape(s) ?? string.Empty;
    /// <summary>
    /// Always two decimals with a dot, rounded; for example, 1234.5 becomes "1234.50".
    /// </summary>
    private static string Num(decimal n) => n.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>One offline entry as its own <c>REQUESTDATA</c> envelope (one voucher per
    /// envelope).</summary>
    /// <param name="plan">Optional. When present, its voucher type, number, registration and
    /// party addresses are written into a sales invoice.</param>
    public string ImportXml(string company, string defaultGodown = "Main Location", SalesPlan? plan = null)
    {
        var yyyyMMdd = DateOnly.ParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();

        if (IsMoney)
        {
            var voucherType = Kind == "receipt" ? "Receipt" : "Payment";
            // A payment debits the party and credits the account; a receipt does the reverse. Both
            // lines carry the same amount, so the voucher balances.
            var partyDebit = Kind == "payment";
            // Number only when requested - Tally auto-numbers otherwise.
            var explicitNumber = ChosenNumber.Trim();
            // A ledger name is customer data (parties are free text) and goes straight into the
            // envelope, so it is escaped like every other field here.
            var numberTag = explicitNumber.Length > 0
                ? $"\n                  <VOUCHERNUMBER>{Esc(explicitNumber)}</VOUCHERNUMBER>"
                : "";
            sb.Append($$"""
<VOUCHER VCHTYPE="{{voucherType}}" ACTION="Create" OBJVIEW="Accounting Voucher View">
  <DATE>{{yyyyMMdd}}</DATE>
  <VOUCHERTYPENAME>{{voucherType}}</VOUCHERTYPENAME>{{numberTag}}
  <PARTYLEDGERNAME>{{Esc(Party)}}</PARTYLEDGERNAME>
  <NARRATION>{{Esc(NarrationForTally)}}</NARRATION>
  <PERSISTEDVIEW>Accounting Voucher View</PERSISTEDVIEW>
  {{LedgerLine(Party, partyDebit, Amount, "ALLLEDGERENTRIES.LIST")}}
  {{LedgerLine(Account, !partyDebit, Amount, "ALLLEDGERENTRIES.LIST")}}
</VOUCHER>
"""
            );
        }
        else
        {
            // Invoice voucher: item rows + amount-wise sales ledger. The invoice type comes from
            // the plan, else the entry's override, else Sales.
            var vch = plan?.VoucherType is { Length: > 0 } t ? t
                : VoucherType.Length > 0 ? VoucherType : "Sales";
            var autoNo = plan?.Number ?? string.Empty;
            // A number the user chose on the phone wins over the plan's number; if both are empty,
            // no VOUCHERNUMBER is written.
            var number = ChosenNumber.Trim() is { Length: > 0 } chosen ? chosen : autoNo;
            var header = SalesHeader(plan);
            // The bill reference is named after the voucher number, so it is written only when the
            // party is bill-wise and a number exists. Its negative amount matches the party's
            // debit line.
            var billWise = plan?.Party is { BillWise: true } && number.Length > 0
                ? $"""

    <BILLALLOCATIONS.LIST>
      <NAME>{Esc(number)}</NAME>
      <BILLTYPE>New Ref</BILLTYPE>
      <AMOUNT>-{Num(Amount)}</AMOUNT>
    </BILLALLOCATIONS.LIST>
"""
                : string.Empty;
            var items = new StringBuilder();
            foreach (var it in Items)
            {
                var unit = it.Unit.Trim();
                // Trim drops the trailing space when there is no unit; for example, 2.5 with "kg"
                // gives "2.5 kg", and with no unit gives "2.5".
                var qty = (it.Qty.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit).Trim();
                // For example, a rate of 12 with "kg" gives "12.00/kg".
                var rate = Num(it.Rate) + "/" + unit;
                // A phone that leaves the godown empty gets the desk's default.
                var godown = string.IsNullOrWhiteSpace(it.Godown) ? defaultGodown : it.Godown.Trim();
                // Per-bill inventory requires an explicit batch branch under each item row.
                items.Append($$"""
  <ALLINVENTORYENTRIES.LIST>
    <STOCKITEMNAME>{{Esc(it.ItemName)}}</STOCKITEMNAME>
    <ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE>
    <RATE>{{Esc(rate)}}</RATE>
    <AMOUNT>{{Num(it.Amount)}}</AMOUNT>
    <ACTUALQTY>{{Esc(qty)}}</ACTUALQTY>
    <BILLEDQTY>{{Esc(qty)}}</BILLEDQTY>
    <BATCHALLOCATIONS.LIST>
      <GODOWNNAME>{{Esc(godown)}}</GODOWNNAME>
      <BATCHNAME>Primary Batch</BATCHNAME>
      <AMOUNT>{{Num(it.Amount)}}</AMOUNT>
      <ACTUALQTY>{{Esc(qty)}}</ACTUALQTY>
      <BILLEDQTY>{{Esc(qty)}}</BILLEDQTY>
    </BATCHALLOCATIONS.LIST>
    <ACCOUNTINGALLOCATIONS.LIST>
      <LEDGERNAME>{{Esc(SalesLedger)}}</LEDGERNAME>
      <ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE>
      <AMOUNT>{{Num(it.Amount)}}</AMOUNT>
    </ACCOUNTINGALLOCATIONS.LIST>
  </ALLINVENTORYENTRIES.LIST>

""");
            }

            // Each tax row is its own ledger line; a negative amount is a debit.
            var taxes = new StringBuilder();
            foreach (var tax in Taxes)
            {
                // A negative tax becomes a debit of its absolute value, and a positive one a
                // credit; for example, -18 gives Yes with -18.00, and 18 gives No with 18.00.
                taxes.Append(LedgerLine(tax.Ledger, tax.Amount < 0, Math.Abs(tax.Amount), "LEDGERENTRIES.LIST"));
                taxes.Append('\n');
            }

            sb.Append($"""
<VOUCHER VCHTYPE="{Esc(vch)}" ACTION="Create" OBJVIEW="Invoice Voucher View">
  <DATE>{yyyyMMdd}</DATE>
  <VOUCHERTYPENAME>{Esc(vch)}</VOUCHERTYPENAME>
  <PARTYLEDGERNAME>{Esc(Party)}</PARTYLEDGERNAME>
  <NARRATION>{Esc(NarrationForTally)}</NARRATION>
  <ISINVOICE>Yes</ISINVOICE>
  <PERSISTEDVIEW>Invoice Voucher View</PERSISTEDVIEW>
  <VCHENTRYMODE>Item Invoice</VCHENTRYMODE>
  <EFFECTIVEDATE>{yyyyMMdd}</EFFECTIVEDATE>{(number.Length > 0 ? $"\n                  <VOUCHERNUMBER>{Esc(number)}</VOUCHERNUMBER>" : "")}
{header}
  <LEDGERENTRIES.LIST>
    <LEDGERNAME>{Esc(Party)}</LEDGERNAME>
    <ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE>
    <ISPARTYLEDGER>Yes</ISPARTYLEDGER>
    <AMOUNT>-{Num(Amount)}</AMOUNT>{billWise}
  </LEDGERENTRIES.LIST>
{items}{taxes}</VOUCHER>
"""
            );
        }

        // The company name is escaped like every other field, and the request type is stated
        // explicitly rather than left to the Tally build's default.
        return $"""
<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Import Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <IMPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>Vouchers</REPORTNAME>
        <STATICVARIABLES>
          <SVCURRENTCOMPANY>{Esc(company)}</SVCURRENTCOMPANY>
        </STATICVARIABLES>
      </REQUESTDESC>
      <REQUESTDATA>
        <TALLYMESSAGE xmlns:UDF="TallyUDF">
{sb}
        </TALLYMESSAGE>
      </REQUESTDATA>
    </IMPORTDATA>
  </BODY>
</ENVELOPE>
""";
    }

    /// <summary>The registration and party fields an invoice needs when it is priced as a
    /// sale. Empty when there is no plan; the company's GST rows are written only when it has
    /// a registration.</summary>
    private string SalesHeader(SalesPlan? plan)
    {
        if (plan is null)
            return string.Empty;

        var sb = new StringBuilder();
        // Empty values produce no element at all, rather than an empty tag.
        void Tag(string name, string value)
        {
            if (value.Length > 0) sb.Append($"  <{name}>{Esc(value)}</{name}>\n");
        }

        // GST rows need a registration name; a plan without one writes no company GST fields.
        if (plan.Gst is { Registration: { Length: > 0 } } gst)
        {
            sb.Append($"  <GSTREGISTRATION TAXTYPE=\"GST\" TAXREGISTRATION=\"{Esc(gst.Gstin)}\">{Esc(gst.Registration)}</GSTREGISTRATION>\n");
            Tag("CMPGSTIN", gst.Gstin);
            Tag("CMPGSTREGISTRATIONTYPE", gst.RegistrationType);
            Tag("CMPGSTSTATE", gst.State);
        }

        var party = plan.Party;
        // With no mailing name on the plan, the ledger name from the entry is used.
        var mailing = party?.MailingName is { Length: > 0 } m ? m : Party;
        Tag("PARTYNAME", Party);
        Tag("PARTYMAILINGNAME", mailing);
        Tag("BASICBUYERNAME", mailing);
        Tag("BASICBASEPARTYNAME", Party);
        Tag("CONSIGNEEMAILINGNAME", mailing);

        if (party is not null)
        {
            if (party.Address.Count > 0)
            {
                var lines = string.Concat(party.Address.Select(a => $"    <ADDRESS>{Esc(a)}</ADDRESS>\n"));
                sb.Append($"  <ADDRESS.LIST TYPE=\"String\">\n{lines}  </ADDRESS.LIST>\n");
                // Escaped address text cannot contain a literal ">", so this replacement only
                // renames the tags, never the address text.
                sb.Append($"  <BASICBUYERADDRESS.LIST TYPE=\"String\">\n{lines.Replace("ADDRESS>", "BASICBUYERADDRESS>")}  </BASICBUYERADDRESS.LIST>\n");
            }
            Tag("STATENAME", party.State);
            Tag("PLACEOFSUPPLY", party.State);
            Tag("CONSIGNEESTATENAME", party.State);
            Tag("COUNTRYOFRESIDENCE", party.Country);
            Tag("CONSIGNEECOUNTRYNAME", party.Country);
            Tag("PARTYPINCODE", party.Pincode);
            Tag("CONSIGNEEPINCODE", party.Pincode);
            Tag("PARTYGSTIN", party.Gstin);
            Tag("CONSIGNEEGSTIN", party.Gstin);
            Tag("GSTREGISTRATIONTYPE", party.RegistrationType);
        }

        // The caller places the header on its own line, so a trailing newline would leave a blank
        // line in the envelope.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Returns the element without a trailing newline; callers add their own separators.
    /// </summary>
    private static string LedgerLine(string ledger, bool debit, decimal amount, string tag) =>
        // Tally's sign convention: a debit is <ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE> with a
        // negative <AMOUNT>, a credit is No with a positive one.
        $"""
  <{tag}>
    <LEDGERNAME>{Esc(ledger)}</LEDGERNAME>
    <ISDEEMEDPOSITIVE>{(debit ? "Yes" : "No")}</ISDEEMEDPOSITIVE>
    <AMOUNT>{(debit ? "-" : "")}{Num(amount)}</AMOUNT>
  </{tag}>
""".TrimEnd('\n');
}
