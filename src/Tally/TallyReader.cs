/*
 * Turns an exported XML document into typed row lists. Each reader scans every element with one
 * tag anywhere in the document and pulls child values through TallyValue helpers. Most readers
 * fall back to a trimmed NAME attribute when the NAME child is empty, and drop rows that still
 * have no name. Balance and value columns are negated by default and kept as read when flipSign is
 * true, except in Bills, where true multiplies by -1. Group data takes two steps: Groups reads
 * rows and ResolvePrimaryGroups fills each row's PrimaryGroup. Ledgers needs a group-to-primary
 * map and Vouchers needs the map from VoucherTypeParents, so those maps are built first.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TallyConnector.Tally;

/// <summary>
/// Reads the XML export into typed rows: companies, groups, ledgers, stock items and groups,
/// godowns, voucher types, bills and vouchers. Each value is read once and converted to its
/// column type.
/// </summary>
public static class TallyReader
{
    /// <summary>
    /// Descendants matches at any depth, so an element with this tag nested inside another one is
    /// returned as well.
    /// </summary>
    private static IEnumerable<XElement> Nodes(XDocument doc, string tag) => doc.Descendants(tag);

    /// <summary>
    /// Copies the direct children into a list so callers can test Count and fall back to another
    /// tag before enumerating.
    /// </summary>
    private static List<XElement> Children(XElement node, string tag) => [.. node.Elements(tag)];

    // Master and voucher alteration counters per company.
    public static Dictionary<string, CompanyCounters> Counters(XDocument doc)
    {
        // Keys ignore case, so two companies whose names differ only in case share one entry, and
        // the later one wins. The counters are cast to long, which drops any fraction.
        var dict = new Dictionary<string, CompanyCounters>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in Nodes(doc, "COMPANY"))
        {
            var name = TallyValue.Text(c, "NAME");
            name = name.Length > 0 ? name : Attr(c, "NAME");
            if (name.Length == 0) continue;
            dict[name] = new((long)TallyValue.Num(c, "ALTMSTID"), (long)TallyValue.Num(c, "ALTVCHID"));
        }
        return dict;
    }

    /// <summary>
    /// Unlike the other name readers, this one has no attribute fallback: a company with an empty
    /// NAME child is dropped even if it has a NAME attribute.
    /// </summary>
    public static List<CompanyRow> Companies(XDocument doc) => Nodes(doc, "COMPANY")
        .Select(c => new CompanyRow(
            TallyValue.Text(c, "NAME"),
            TallyValue.Text(c, "GUID"),
            TallyValue.Date(c, "STARTINGFROM"),
            TallyValue.Text(c, "GSTREGISTRATIONNUMBER"),
            TallyValue.Text(c, "ADDRESS"),
            TallyValue.Text(c, "STATENAME"),
            TallyValue.Text(c, "PINCODE"),
            TallyValue.Text(c, "EMAIL")))
        .Where(c => c.Name.Length > 0).ToList();

    /// <summary>
    /// Prefers the multi-line ADDRESS.LIST form, trimmed and joined with newlines; a single ADDRESS
    /// child is used only when the list yields no non-empty line. Returns an empty string when
    /// neither exists.
    /// </summary>
    private static string AddressLines(XElement node)
    {
        var lines = node.Elements("ADDRESS.LIST").Elements("ADDRESS")
            .Select(a => a.Value.Trim()).Where(a => a.Length > 0).ToList();
        if (lines.Count == 0)
        {
            var addr = TallyValue.Text(node, "ADDRESS");
            if (addr.Length > 0) lines.Add(addr);
        }
        return string.Join("\n", lines);
    }

    /// Registered identity of the sync's own company (single-company export).
    public static CompanyDetails CompanyDetails(XDocument doc)
    {
        // Skips COMPANY elements without child elements, such as bare name references, and takes
        // the first one that has content.
        var c = Nodes(doc, "COMPANY").FirstOrDefault(e => e.HasElements);
        // The type is written with its namespace because, inside this class, the bare name
        // CompanyDetails in an expression binds to this method.
        if (c == null) return TallyConnector.Tally.CompanyDetails.Empty;

        var gstin = TallyValue.Text(c, "GSTREGISTRATIONNUMBER");
        // The fallback matches by local name at any depth and returns the first non-empty value in
        // document order.
        if (gstin.Length == 0)
            // Fall back to the first GSTIN found anywhere under the company.
            gstin = c.Descendants()
                         .Where(e => e.Name.LocalName is "GSTIN" or "CMPGSTIN" or "GSTREGISTRATIONNUMBER")
                         .Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length > 0) ?? string.Empty;
        // Phone number, else the first non-empty mobile number.
        var phone = TallyValue.Text(c, "PHONENUMBER");
        if (phone.Length == 0)
            phone = c.Elements("MOBILENUMBERS.LIST").SelectMany(l => l.Elements("MOBILENUMBERS"))
                     .Select(m => m.Value.Trim()).FirstOrDefault(m => m.Length > 0) ?? string.Empty;
        return new CompanyDetails(
            AddressLines(c),
            TallyValue.Text(c, "PINCODE"),
            TallyValue.Text(c, "STATENAME"),
            gstin,
            TallyValue.Text(c, "EMAIL"),
            phone);
    }

    // Empty, or the export's root-parent sentinel "Primary" (optionally prefixed by char 4).
    public static bool IsRootGroup(string parent) =>
        string.IsNullOrWhiteSpace(parent) || RootSentinel.IsMatch(parent);

    /// <summary>
    /// Besides the raw U+0004 character, it also accepts the escaped text form, e.g.
    /// "&amp;#04;Primary", with any number of leading zeros. Surrounding whitespace and case are
    /// ignored, but "Primary Group" does not match.
    /// </summary>
    private static readonly Regex RootSentinel =
        new(@"^(?:&#0*4;|\u0004)?\s*primary\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<GroupRow> Groups(XDocument doc, bool flipSign = false) => Nodes(doc, "GROUP")
        .Select(g =>
        {
            var name = TallyValue.Text(g, "NAME");
            // flipSign false negates: a raw OPENINGBALANCE of -500 is stored as 500.
            decimal F(decimal n) => flipSign ? n : -n;
            // PARENT is stored raw, root sentinel included; ResolvePrimaryGroups interprets it
            // later.
            return new GroupRow(
                name.Length > 0 ? name : Attr(g, "NAME"),
                TallyValue.Text(g, "PARENT"),
                Attr(g, "RESERVEDNAME"),
                TallyValue.Bool(g, "ISREVENUE"),
                TallyValue.Bool(g, "ISDEEMEDPOSITIVE"),
                F(TallyValue.Num(g, "OPENINGBALANCE")),
                F(TallyValue.Num(g, "CLOSINGBALANCE")),
                (long)TallyValue.Num(g, "ALTERID"));
        })
        .Where(g => g.Name.Length > 0).ToList();

    // Each ledger's closing balance, negated unless flipSign is set.
    public static List<LedgerBalanceRow> LedgerBalances(XDocument doc, bool flipSign = false) => Nodes(doc, "LEDGER")
        .Select(l =>
        {
            var name = TallyValue.Text(l, "NAME");
            decimal F(decimal n) => flipSign ? n : -n;
            return new LedgerBalanceRow(
                name.Length > 0 ? name : Attr(l, "NAME"),
                F(TallyValue.Num(l, "CLOSINGBALANCE")));
        })
        .Where(l => l.Name.Length > 0).ToList();

    // Walks each group's parent chain up to its top-level group. Parent mappings from
    // earlier payloads can be supplied through known.
    public static void ResolvePrimaryGroups(List<GroupRow> groups,
                                            Dictionary<string, string>? known = null)
    {
        // The groups in this payload override any known mapping with the same name. All parents
        // are recorded before any group is resolved, so a child listed before its parent still
        // resolves.
        var parentOf = new Dictionary<string, string>(known ?? [], StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups) parentOf[g.Name] = g.Parent;
        // Mutates the passed rows in place.
        foreach (var g in groups) g.PrimaryGroup = Primary(g.Name, 0);

        // Returns the highest ancestor that is itself in the map. For example, with A under B and
        // B under Primary, A resolves to B and B resolves to itself. If C's parent X is not in the
        // map, C resolves to itself, not to X.
        string Primary(string name, int depth)
        {
            // Stops cycles such as A→B→A: after 31 steps the name reached at that point is
            // returned.
            if (depth > 30) return name;
            if (!parentOf.TryGetValue(name, out var parent)) return name;
            if (IsRootGroup(parent)) return name;
            if (string.Equals(parent, name, StringComparison.OrdinalIgnoreCase)) return name;
            if (!parentOf.ContainsKey(parent)) return name;
            return Primary(parent, depth + 1);
        }
    }

    // Opening and closing balances are negated unless flipSign is set.
    public static List<LedgerRow> Ledgers(XDocument doc,
                                          Dictionary<string, string> primaryOf, bool flipSign = false) => Nodes(doc, "LEDGER")
        .Select(l =>
        {
            var name = TallyValue.Text(l, "NAME");
            name = name.Length > 0 ? name : Attr(l, "NAME");
            var parent = TallyValue.Text(l, "PARENT");
            decimal F(decimal n) => flipSign ? n : -n;
            // A ledger directly under the root is its own primary group. A parent missing from
            // primaryOf is used as the primary group as-is.
            return new LedgerRow(
                name,
                parent,
                IsRootGroup(parent) ? name : primaryOf.GetValueOrDefault(parent, parent),
                F(TallyValue.Num(l, "OPENINGBALANCE")),
                F(TallyValue.Num(l, "CLOSINGBALANCE")),
                TallyValue.Text(l, "PARTYGSTIN", "GSTIN"),
                TallyValue.Text(l, "LEDGERMOBILE", "LEDGERPHONE"),
                TallyValue.Text(l, "EMAIL"),
                AddressLines(l),
                TallyValue.Text(l, "LEDSTATENAME", "STATENAME"),
                TallyValue.Num(l, "CREDITLIMIT"),
                TallyValue.CreditDays(l, "BILLCREDITPERIOD"),
                TallyValue.Bool(l, "ISBILLWISEON"),
                (long)TallyValue.Num(l, "ALTERID"),
                TallyValue.Text(l, "GSTDUTYHEAD"));
        }).Where(l => l.Name.Length > 0).ToList();

    public static List<StockRow> StockItems(XDocument doc, bool flipSign = false) => Nodes(doc, "STOCKITEM")
        .Select(s =>
        {
            // The closing balance carries both quantity and unit; the unit fills in when BASEUNITS
            // is empty.
            var bal = TallyValue.QtyUnit(s, "CLOSINGBALANCE");
            var val = TallyValue.Num(s, "CLOSINGVALUE");
            var name = TallyValue.Text(s, "NAME");
            name = name.Length > 0 ? name : Attr(s, "NAME");
            var parent = TallyValue.Text(s, "PARENT");
            var category = TallyValue.Text(s, "CATEGORY");
            var unit = TallyValue.Text(s, "BASEUNITS");
            // Only the closing value is sign-adjusted; quantity, rate and reorder level are kept
            // as read.
            return new StockRow(
                name,
                parent,
                category,
                unit.Length > 0 ? unit : bal.Unit,
                bal.Qty,
                TallyValue.Rate(s, "CLOSINGRATE"),
                flipSign ? val : -val,
                TallyValue.QtyUnit(s, "REORDERBASE").Qty,
                HsnOf(s),
                GstRateOf(s),
                (long)TallyValue.Num(s, "ALTERID"));
        })
        .Where(s => s.Name.Length > 0).ToList();

    /// <summary>
    /// The same columns as in StockItems, read the same way, for a lighter balance-only refresh.
    /// </summary>
    public static List<StockBalanceRow> StockBalances(XDocument doc, bool flipSign = false) => Nodes(doc, "STOCKITEM")
        .Select(s =>
        {
            var bal = TallyValue.QtyUnit(s, "CLOSINGBALANCE");
            var val = TallyValue.Num(s, "CLOSINGVALUE");
            var name = TallyValue.Text(s, "NAME");
            return new StockBalanceRow(
                name.Length > 0 ? name : Attr(s, "NAME"),
                bal.Qty,
                TallyValue.Rate(s, "CLOSINGRATE"),
                flipSign ? val : -val);
        })
        .Where(s => s.Name.Length > 0).ToList();

    public static List<StockGroupRow> StockGroups(XDocument doc) => Nodes(doc, "STOCKGROUP")
        .Select(g =>
        {
            var name = TallyValue.Text(g, "NAME");
            return new StockGroupRow(
                name.Length > 0 ? name : Attr(g, "NAME"),
                TallyValue.Text(g, "PARENT"),
                HsnOf(g),
                GstRateOf(g));
        })
        .Where(g => g.Name.Length > 0).ToList();

    // HSN lives in HSNDETAILS.LIST: among records with a code, the one with the latest
    // APPLICABLEFROM wins (document order breaks ties). The node's own HSNCODE is the fallback.
    private static string HsnOf(XElement s)
    {
        // The dates are compared as plain ordinal strings, so "latest" matches date order only
        // when all values share one fixed-width, year-first layout. LastOrDefault on an empty
        // sequence yields a default tuple whose Code is null, which the check below treats as
        // absent.
        var best = s.Elements("HSNDETAILS.LIST")
                    .Select(l => (From: TallyValue.Text(l, "APPLICABLEFROM"), Code: TallyValue.Text(l, "HSNCODE")))
                    .Where(x => x.Code.Length > 0)
                    .OrderBy(x => x.From, StringComparer.Ordinal)
                    .LastOrDefault().Code;
        return best is { Length: > 0 } ? best : TallyValue.Text(s, "HSNCODE", "HSN");
    }

    // GST rate from the GSTDETAILS.LIST record with the latest APPLICABLEFROM:
    // IGST if positive, else CGST x 2, else the node's own GSTRATE.
    private static decimal GstRateOf(XElement s)
    {
        // The ascending OrderBy is stable: equal date strings keep document order.
        var gst = s.Elements("GSTDETAILS.LIST")
                   .OrderBy(l => TallyValue.Text(l, "APPLICABLEFROM"), StringComparer.Ordinal)
                   .LastOrDefault();
        if (gst != null)
        {
            // Descendants also reaches rate rows nested below the GSTDETAILS.LIST record. Heads
            // are upper-cased so "Igst" matches.
            var taxes = gst.Descendants("RATEDETAILS.LIST")
                           .Select(r => (Head: TallyValue.Text(r, "GSTRATEDUTYHEAD").ToUpperInvariant(),
                                         Rate: TallyValue.Num(r, "GSTRATE")))
                           .ToList();
            // A missing head yields a default tuple with Rate 0, so the check falls through. For
            // example, CGST 9 with no IGST gives 18.
            var igst = taxes.FirstOrDefault(r => r.Head == "IGST");
            if (igst.Rate > 0) return igst.Rate;
            var cgst = taxes.FirstOrDefault(r => r.Head == "CGST");
            if (cgst.Rate > 0) return cgst.Rate * 2;
        }
        return TallyValue.Num(s, "GSTRATE");
    }

    // Godown names with their parent; a root parent is stored as empty.
    public static List<(string Name, string Parent)> Godowns(XDocument doc)
    {
        var rows = new List<(string Name, string Parent)>();
        foreach (var g in Nodes(doc, "GODOWN"))
        {
            // Skips bare elements that have neither children nor a NAME attribute.
            if (!g.HasElements && Attr(g, "NAME").Length == 0) continue;
            var name = TallyValue.Text(g, "NAME");
            name = name.Length > 0 ? name : Attr(g, "NAME");
            if (name.Length == 0) continue;
            var parent = TallyValue.Text(g, "PARENT");
            rows.Add((name, IsRootGroup(parent) ? string.Empty : parent));
        }
        return rows;
    }

    /// <summary>
    /// Maps each voucher type to its parent type, ignoring case; a duplicate name keeps the later
    /// entry. Vouchers uses this map both for the stored type parent and for StockDirection.
    /// </summary>
    public static Dictionary<string, string> VoucherTypeParents(XDocument doc)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Nodes(doc, "VOUCHERTYPE"))
        {
            var name = TallyValue.Text(t, "NAME");
            name = name.Length > 0 ? name : Attr(t, "NAME");
            if (name.Length == 0) continue;
            var parent = TallyValue.Text(t, "PARENT");
            dict[name] = parent.Length > 0 ? parent : name; // fallback = own name
        }
        return dict;
    }

    // Bill references with a non-zero closing amount. The due date is the bill date plus
    // the credit period; amounts are negated when flipSign is set.
    public static List<BillRow> Bills(XDocument doc, bool flipSign = false)
    {
        // The opposite sense to the master readers: true gives -1 here.
        var sign = flipSign ? -1m : 1m;
        return Nodes(doc, "BILLS").Select(b =>
        {
            var billDate = TallyValue.Date(b, "BILLDATE");
            var credit = TallyValue.CreditDays(b, "BILLCREDITPERIOD");
            var name = TallyValue.Text(b, "NAME");
            name = name.Length > 0 ? name : Attr(b, "NAME");
            var parent = TallyValue.Text(b, "PARENT");
            // The due date is null when BILLDATE is missing; otherwise, for example, a bill dated
            // the 1st with 30 credit days falls due on the 31st.
            return new BillRow(name, parent, billDate, billDate?.AddDays(credit),
                sign * TallyValue.Num(b, "OPENINGBALANCE"),
                sign * TallyValue.Num(b, "CLOSINGBALANCE"), credit);
        }).Where(b => b.LedgerName.Length > 0 && b.BillName.Length > 0
                       && b.ClosingAmount != 0m)
          .ToList();
    }

    // The company GSTIN most often printed on the vouchers.
    public static string CompanyGstinFromVouchers(XDocument doc)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in Nodes(doc, "VOUCHER"))
        {
            var gstin = TallyValue.Text(v, "CMPGSTIN");
            // Values shorter than 15 characters are ignored. Keys ignore case, so differently
            // cased copies of one GSTIN are counted together.
            if (gstin.Length >= 15) counts[gstin] = counts.GetValueOrDefault(gstin) + 1;
        }
        // On a tie, MaxBy returns the first maximum in the dictionary's enumeration order.
        return counts.Count == 0 ? string.Empty : counts.MaxBy(kv => kv.Value).Key;
    }

    public static List<VoucherRow> Vouchers(XDocument doc, Dictionary<string, string> typeParents)
    {
        var rows = new List<VoucherRow>();
        foreach (var v in Nodes(doc, "VOUCHER"))
        {
            var guid = TallyValue.Text(v, "GUID");
            var dt = TallyValue.Date(v, "DATE", "EFFECTIVEDATE");
            // Vouchers without a GUID or without either date are skipped entirely.
            if (guid.Length == 0 || dt == null) continue;

            var type = TallyValue.Text(v, "VOUCHERTYPENAME");
            if (type.Length == 0) type = Attr(v, "VCHTYPE");

            var entryNodes = Children(v, "ALLLEDGERENTRIES.LIST");
            // The ALLLEDGERENTRIES form wins when present; the plain list is read only as a
            // fallback, so a leg is never counted twice.
            if (entryNodes.Count == 0)
                entryNodes = Children(v, "LEDGERENTRIES.LIST");
            var entries = new List<VoucherEntryRow>();
            foreach (var e in entryNodes)
            {
                var lname = TallyValue.Text(e, "LEDGERNAME");
                if (lname.Length == 0) continue;
                var amt = TallyValue.SignedAmount(e);
                // Zero-amount legs are dropped, so they neither enter the balance check nor the
                // gross total.
                if (amt != 0m) entries.Add(new VoucherEntryRow(lname, amt));
            }
            var inv = Children(v, "ALLINVENTORYENTRIES.LIST");
            // The plain inventory list is read only when the ALLINVENTORYENTRIES form is absent,
            // as with the ledger legs, so a stock line is never counted twice; the list feeds the
            // allocation pass and the item rows.
            if (inv.Count == 0)
                inv = Children(v, "INVENTORYENTRIES.LIST");
            // When the ledger legs do not balance, add the inventory lines' accounting
            // allocations, summed per ledger.
            if (Math.Abs(entries.Sum(e => e.Amount)) > 0.005m)
            {
                // Ledger names are compared case-sensitively here, so differently cased names are
                // summed separately.
                var allocs = new Dictionary<string, decimal>(StringComparer.Ordinal);
                foreach (var line in inv)
                    foreach (var a in Children(line, "ACCOUNTINGALLOCATIONS.LIST"))
                    {
                        var ln = TallyValue.Text(a, "LEDGERNAME");
                        if (ln.Length == 0) continue;
                        var amt = TallyValue.SignedAmount(a);
                        if (amt != 0m) allocs[ln] = allocs.GetValueOrDefault(ln) + amt;
                    }
                // Allocations are appended without re-checking the balance. For example, legs
                // summing to 1000.00 plus a summed allocation of -1000.00 to one ledger give a
                // zero total. Sums below 0.005 in magnitude are dropped; the rest are rounded to
                // two places.
                foreach (var (ln, amt) in allocs)
                    if (Math.Abs(amt) >= 0.005m)
                        entries.Add(new VoucherEntryRow(ln, Math.Round(amt, 2, MidpointRounding.AwayFromZero)));
            }

            var items = new List<VoucherItemRow>();
            foreach (var si in inv)
            {
                var itemName = TallyValue.Text(si, "STOCKITEMNAME");
                if (itemName.Length == 0) continue;
                var qty = TallyValue.QtyUnit(si, "ACTUALQTY", "BILLEDQTY");
                // The godown comes from the first batch allocation, else from the line itself.
                // With no batch allocation, FirstOrDefault passes null to TallyValue.Text.
                var godown = TallyValue.Text(Children(si, "BATCHALLOCATIONS.LIST").FirstOrDefault(), "GODOWNNAME");
                if (godown.Length == 0) godown = TallyValue.Text(si, "GODOWNNAME");
                // Lines from BASICUSERDESCRIPTION.LIST come first, then direct
                // BASICUSERDESCRIPTION children, each trimmed, with empty ones dropped.
                var description = string.Join("\n", Children(si, "BASICUSERDESCRIPTION.LIST")
                                        .SelectMany(l => l.Elements("BASICUSERDESCRIPTION"))
                                        .Concat(si.Elements("BASICUSERDESCRIPTION"))
                    .Select(e => e.Value.Trim()).Where(s => s.Length > 0));
                // Quantity, amount and discount are stored as magnitudes; in or out is carried
                // only by the direction field, taken from the signed quantity.
                items.Add(new VoucherItemRow(
                    itemName,
                    godown,
                    Math.Abs(qty.Qty),
                    TallyValue.Rate(si, "RATE"),
                    qty.Unit,
                    Math.Abs(TallyValue.Num(si, "AMOUNT")),
                    description,
                    Math.Abs(TallyValue.Num(si, "DISCOUNT")),
                    StockDirection(qty.Qty, typeParents.GetValueOrDefault(type, type))));
            }

            // Fallback total: the sum of positive legs. For example, legs +1180, -1000 and -180
            // give 1180 when the voucher's own AMOUNT is zero or missing.
            var grossEntries = entries.Where(e => e.Amount > 0).Sum(e => e.Amount);
            var headline = Math.Abs(TallyValue.Num(v, "AMOUNT"));
            // The first e-way bill record with a bill number; when there is none, bill is null and
            // both bill fields are read from null.
            var bill = Children(v, "EWAYBILLDETAILS.LIST")
                .FirstOrDefault(e => TallyValue.Text(e, "BILLNUMBER").Length > 0);
            rows.Add(new VoucherRow(
                guid,
                TallyValue.Text(v, "VOUCHERNUMBER"),
                dt.Value,
                type,
                typeParents.GetValueOrDefault(type, type),
                TallyValue.Text(v, "PARTYLEDGERNAME", "PARTYNAME"),
                TallyValue.Text(v, "NARRATION"),
                TallyValue.Text(v, "REFERENCE"),
                Math.Round(headline != 0m ? headline : grossEntries, 2, MidpointRounding.AwayFromZero),
                TallyValue.Bool(v, "ISINVOICE"),
                TallyValue.Bool(v, "ISCANCELLED"),
                (long)TallyValue.Num(v, "ALTERID"),
                entries,
                items,
                TallyValue.Text(v, "IRN"),
                TallyValue.Text(v, "IRNACKNO"),
                TallyValue.Date(v, "IRNACKDATE"),
                TallyValue.Text(bill, "BILLNUMBER"),
                TallyValue.Date(bill, "BILLDATE")));
        }

        // Keep the last row per GUID.
        var byKey = new Dictionary<string, VoucherRow>(StringComparer.Ordinal);
        // A later voucher with the same GUID replaces the earlier row; GUIDs are compared
        // case-sensitively. The output follows the dictionary's order, not necessarily document
        // order.
        foreach (var r in rows) byKey[r.Guid] = r;
        return [.. byKey.Values];
    }

    // +1 for stock in, -1 for stock out; a zero quantity falls back to the voucher type.
    public static int StockDirection(decimal signedQty, string voucherTypeParent)
    {
        // The quantity sign decides first; the voucher type is consulted only for an exact zero.
        if (signedQty > 0m) return 1;
        if (signedQty < 0m) return -1;
        // Trimmed and upper-cased, so " sales " matches SALES. Any other parent, an empty one
        // included, gives 0.
        return voucherTypeParent.Trim().ToUpperInvariant() switch
        {
            "PURCHASE" or "RECEIPT NOTE" or "CREDIT NOTE" or "PHYSICAL STOCK" => 1,
            "REJECTIONS OUT" or "SALES" or "DELIVERY NOTE" or "DEBIT NOTE" => -1,
            "REJECTIONS IN" => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// Returns the trimmed attribute value, or an empty string when the attribute is absent.
    /// </summary>
    private static string Attr(XElement node, string name) =>
        node.Attribute(name)?.Value.Trim() ?? string.Empty;
}
