// Stand-in for Tally, the accounting program the connector reads and writes; it is not a rebuild
// of it. It holds a small set of books (books.xml, in the shape Tally exports) in memory for the
// run and answers, over HTTP on 127.0.0.1, the XML requests the connector builds: the ping, the
// company list and change counters, a company's details, collections filtered by their formulas,
// the licence report, and Import Data of vouchers. Every answer is worked out from the books and
// the request.
//
//   dotnet run --project stubs/tally -- [--port 9000] [--books FILE]
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

var port = 9000;
var booksPath = Path.Combine(AppContext.BaseDirectory, "books.xml");
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
    if (args[i] == "--books") booksPath = args[i + 1];
}

// Tally writes the root group's parent as "&#4; Primary", which strict XML refuses.
XDocument data;
using (var reader = XmlReader.Create(booksPath, new XmlReaderSettings { CheckCharacters = false }))
    data = XDocument.Load(reader);
var books = new Books(data.Root!);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/");   // the connector's default TallyUrl names localhost
listener.Start();
Console.WriteLine($"Tally stand-in listening on http://127.0.0.1:{port}/ with {booksPath}");

while (true)
{
    var context = await listener.GetContextAsync();
    string request;
    using (var body = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        request = await body.ReadToEndAsync();
    var bytes = Encoding.UTF8.GetBytes(books.Answer(request));
    context.Response.ContentType = "text/xml; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

sealed class RequestError(string message) : Exception(message);

/// <summary>The books: LICENSEINFO, then one COMPANY element each holding its masters and vouchers.</summary>
sealed class Books(XElement root)
{
    static readonly string[] MasterTags = ["GROUP", "LEDGER", "STOCKGROUP", "STOCKITEM", "VOUCHERTYPE", "GODOWN"];
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public string Answer(string request)
    {
        try
        {
            // An empty body, such as a plain GET, fails to parse here and comes back as a
            // LINEERROR envelope, whereas Tally answers a plain GET with a short RESPONSE saying
            // that its server is running.
            var envelope = XDocument.Parse(request).Root!;
            var header = envelope.Element("HEADER");
            var kind = Text(header, "TALLYREQUEST");
            var statics = envelope.Descendants("STATICVARIABLES").FirstOrDefault();
            if (kind.Equals("Import Data", StringComparison.OrdinalIgnoreCase)) return Import(envelope, statics);
            if (kind.Length == 0) return Write(Envelope());   // the ping: nothing asked, nothing wrong
            return Text(header, "TYPE") switch
            {
                "Collection" => Collection(envelope, statics),
                "Object" => ObjectExport(header!, envelope),
                "Data" => Report(envelope, Text(header, "ID")),
                var other => throw new RequestError($"Unknown request type '{other}'"),
            };
        }
        catch (Exception e) when (e is RequestError or XmlException)
        {
            return Write(Envelope(new XElement("LINEERROR", e.Message)));
        }
    }

    // ---- exports

    string Collection(XElement envelope, XElement? statics)
    {
        var collection = envelope.Descendants("COLLECTION").First();
        var type = Text(collection, "TYPE");
        var fetch = collection.Elements("FETCH").SelectMany(f => f.Value.Split(','))
            .Concat(collection.Elements("NATIVEMETHOD").Select(n => n.Value))
            .Select(f => f.Trim().Split('.')[0].ToUpperInvariant()).Where(f => f.Length > 0).ToHashSet();
        var filter = Text(collection, "FILTER");
        var formula = filter.Length == 0 ? null
            : envelope.Descendants("SYSTEM").FirstOrDefault(s => (string?)s.Attribute("NAME") == filter)?.Value;

        IEnumerable<XElement> rows;
        XElement? company = null;
        if (type == "Company")
            rows = root.Elements("COMPANY").Select(WithCounters);
        else
        {
            company = CompanyOf(statics);
            rows = company.Elements(type.ToUpperInvariant());
            if (type == "Voucher") rows = rows.Where(v => InPeriod(v, statics));
            if (type is "Ledger" or "Group") rows = rows.Select(r => WithBalances(company, r)).ToList();
        }
        if (formula is not null) rows = rows.Where(r => Matches(company, r, formula)).ToList();
        return Write(Envelope(new XElement("COLLECTION", rows.Select(r => Fetched(r, fetch)))));
    }

    string ObjectExport(XElement header, XElement envelope)
    {
        var name = Text(header, "ID");
        var company = Company(name) ?? throw new RequestError($"Company '{name}' is not open");
        var fetch = envelope.Descendants("FETCH").Select(f => f.Value.Trim().ToUpperInvariant()).ToHashSet();
        return Write(Envelope(new XElement("TALLYMESSAGE", Fetched(company, fetch))));
    }

    /// <summary>A report defined in the request's own TDL: one line of fields, each set from $$LicenseInfo.</summary>
    string Report(XElement envelope, string id)
    {
        var tdl = envelope.Descendants("TDLMESSAGE").FirstOrDefault();
        XElement Part(string tag, string name) =>
            tdl?.Elements(tag).FirstOrDefault(e => (string?)e.Attribute("NAME") == name)
            ?? throw new RequestError($"Report '{id}' does not exist");
        var form = Part("FORM", Text(Part("REPORT", id), "FORMS"));
        var part = Part("PART", Text(form, "PARTS"));
        var line = Part("LINE", Text(part, "LINES"));
        var fields = Text(line, "FIELDS").Split(',').Select(f => Part("FIELD", f.Trim())).Select(f =>
        {
            // Only $$LicenseInfo fields are worked out here, and any other SET becomes a
            // LINEERROR, where Tally evaluates whatever formula the field is set from.
            var set = Regex.Match(Text(f, "SET"), @"^\$\$LicenseInfo:(\w+)$");
            if (!set.Success) throw new RequestError($"Could not evaluate {Text(f, "SET")}");
            return new XElement(Text(f, "XMLTAG"), Text(root.Element("LICENSEINFO"), set.Groups[1].Value.ToUpperInvariant()));
        });
        return Write(new XElement("ENVELOPE",
            new XElement(Text(form, "XMLTAG"), new XElement(Text(part, "XMLTAG"), new XElement(Text(line, "XMLTAG"), fields)))));
    }

    // ---- import

    string Import(XElement envelope, XElement? statics)
    {
        var company = CompanyOf(statics);
        var result = Envelope();
        int created = 0, errors = 0;
        // Only VOUCHER elements are read and each one is created, never altered; masters in the
        // message are left out, whereas Tally's Import Data also creates and alters masters and
        // alters existing vouchers.
        foreach (var voucher in envelope.Descendants("TALLYMESSAGE").Elements("VOUCHER"))
        {
            var type = Text(voucher, "VOUCHERTYPENAME") is { Length: > 0 } t ? t : (string?)voucher.Attribute("VCHTYPE") ?? "";
            // Only the named masters are checked here, not whether the voucher's amounts balance,
            // which Tally requires before it accepts a voucher.
            var missing = Missing(company, "VOUCHERTYPE", [type])
                ?? Missing(company, "LEDGER", voucher.Descendants().Where(e => e.Name == "PARTYLEDGERNAME" || e.Name == "LEDGERNAME").Select(e => e.Value.Trim()))
                ?? Missing(company, "STOCKITEM", voucher.Descendants("STOCKITEMNAME").Select(e => e.Value.Trim()))
                ?? Missing(company, "GODOWN", voucher.Descendants("GODOWNNAME").Select(e => e.Value.Trim()));
            if (missing is not null)
            {
                errors++;
                result.Element("BODY")!.Element("DATA")!.Add(new XElement("LINEERROR", missing));
                continue;
            }

            var kept = new XElement(voucher);
            var number = Text(kept, "VOUCHERNUMBER");
            Set(kept, "VOUCHERNUMBER", number.Length > 0 ? number : NextNumber(company, type));
            // A random Guid here, whereas Tally builds a voucher's GUID from its company's GUID
            // and a counter.
            Set(kept, "GUID", Guid.NewGuid().ToString());
            Set(kept, "ALTERID", (company.Elements().Max(e => Number(Text(e, "ALTERID"))) + 1).ToString(Invariant));
            Set(kept, "MASTERID", (company.Elements("VOUCHER").Select(v => Number(Text(v, "MASTERID"))).DefaultIfEmpty(0).Max() + 1).ToString(Invariant));
            company.Add(kept);
            created++;
        }
        result.Element("BODY")!.Element("DATA")!.Add(new XElement("IMPORTRESULT",
            new XElement("CREATED", created), new XElement("ALTERED", 0), new XElement("ERRORS", errors),
            new XElement("EXCEPTIONS", 0)));
        return Write(result);
    }

    static string? Missing(XElement company, string tag, IEnumerable<string> names)
    {
        var known = company.Elements(tag).Select(NameOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var absent = names.FirstOrDefault(n => n.Length > 0 && !known.Contains(n));
        var what = tag switch { "VOUCHERTYPE" => "Voucher type", "STOCKITEM" => "Stock item", "GODOWN" => "Godown", _ => "Ledger" };
        return absent is null ? null : $"{what} '{absent}' does not exist";
    }

    /// <summary>Auto-numbering: the type's latest number with its last run of digits stepped by one.</summary>
    static string NextNumber(XElement company, string type)
    {
        var last = company.Elements("VOUCHER")
            .Where(v => Text(v, "VOUCHERTYPENAME").Equals(type, StringComparison.OrdinalIgnoreCase) && Text(v, "VOUCHERNUMBER").Length > 0)
            .OrderBy(v => Number(Text(v, "MASTERID"))).Select(v => Text(v, "VOUCHERNUMBER")).LastOrDefault();
        if (last is null) return "1";
        var digits = Regex.Match(last, @"\d+(?=\D*$)");
        if (!digits.Success) return last + "1";
        var next = (long.Parse(digits.Value, Invariant) + 1).ToString(Invariant).PadLeft(digits.Length, '0');
        return last[..digits.Index] + next + last[(digits.Index + digits.Length)..];
    }

    // ---- what Tally works out rather than stores

    /// <summary>A company row with its highest master and voucher AlterIDs, as the change counters report them.</summary>
    static XElement WithCounters(XElement company)
    {
        var row = new XElement(company);
        Set(row, "ALTMSTID", company.Elements().Where(e => MasterTags.Contains(e.Name.LocalName)).Max(e => Number(Text(e, "ALTERID"))).ToString(Invariant));
        Set(row, "ALTVCHID", company.Elements("VOUCHER").Select(e => Number(Text(e, "ALTERID"))).DefaultIfEmpty(0).Max().ToString(Invariant));
        return row;
    }

    /// <summary>
    /// A ledger's closing is its opening plus every voucher line on it (Tally's sign: a debit is
    /// negative); a group's balances are the sums of the ledgers under it, at any depth.
    /// </summary>
    static XElement WithBalances(XElement company, XElement master)
    {
        // Closing balances here take in every voucher, whatever period the request names, whereas
        // Tally works them out as at the period's end date.
        var parentOf = company.Elements("GROUP").ToDictionary(NameOf, g => Text(g, "PARENT"), StringComparer.OrdinalIgnoreCase);
        var lines = company.Elements("VOUCHER").Where(v => !Text(v, "ISCANCELLED").Equals("Yes", StringComparison.OrdinalIgnoreCase))
            .SelectMany(v => v.Descendants().Where(e => e.Element("LEDGERNAME") is not null && e.Element("AMOUNT") is not null))
            .ToLookup(e => Text(e, "LEDGERNAME"), e => Number(Text(e, "AMOUNT")), StringComparer.OrdinalIgnoreCase);
        decimal Closing(XElement ledger) => Number(Text(ledger, "OPENINGBALANCE")) + lines[NameOf(ledger)].Sum();

        bool Under(XElement ledger, string group)
        {
            var at = Text(ledger, "PARENT");
            for (var depth = 0; depth < 30 && at.Length > 0; depth++)
            {
                if (at.Equals(group, StringComparison.OrdinalIgnoreCase)) return true;
                if (!parentOf.TryGetValue(at, out var up)) return false;
                at = up;
            }
            return false;
        }

        var row = new XElement(master);
        if (master.Name == "LEDGER")
            Set(row, "CLOSINGBALANCE", Closing(master).ToString("0.00", Invariant));
        else
        {
            var ledgers = company.Elements("LEDGER").Where(l => Under(l, NameOf(master))).ToList();
            Set(row, "OPENINGBALANCE", ledgers.Sum(l => Number(Text(l, "OPENINGBALANCE"))).ToString("0.00", Invariant));
            Set(row, "CLOSINGBALANCE", ledgers.Sum(Closing).ToString("0.00", Invariant));
        }
        return row;
    }

    // ---- filters

    bool InPeriod(XElement voucher, XElement? statics)
    {
        var date = Text(voucher, "DATE");
        var from = Text(statics, "SVFROMDATE");
        var to = Text(statics, "SVTODATE");
        return (from.Length == 0 || string.CompareOrdinal(date, from) >= 0) && (to.Length == 0 || string.CompareOrdinal(date, to) <= 0);
    }

    /// <summary>The formulas the connector sends: comparisons of a field, joined by AND, and $$IsSales.</summary>
    bool Matches(XElement? company, XElement row, string formula)
    {
        foreach (var clause in Regex.Split(formula.Trim(), @"\s+AND\s+", RegexOptions.IgnoreCase))
        {
            if (Regex.IsMatch(clause, @"^\$\$IsSales:\$VoucherTypeName$", RegexOptions.IgnoreCase))
            {
                if (!IsSales(company!, Text(row, "VOUCHERTYPENAME"))) return false;
                continue;
            }
            var m = Regex.Match(clause, @"^\$(\w+)\s*(>=|<=|!=|=|>|<)\s*(.+)$");
            // A formula outside the few forms handled above comes back as a LINEERROR here, where
            // Tally would evaluate any TDL formula.
            if (!m.Success) throw new RequestError($"Could not evaluate the formula '{clause}'");
            var field = m.Groups[1].Value.ToUpperInvariant();
            var left = field == "NAME" ? NameOf(row) : Text(row, field);
            var right = m.Groups[3].Value.Trim();
            var compared = Regex.Match(right, "^\\$\\$Date:\"(.+)\"$") is { Success: true } date
                ? string.CompareOrdinal(left, DateTime.ParseExact(date.Groups[1].Value, "d-MMM-yyyy", Invariant).ToString("yyyyMMdd", Invariant))
                : right.StartsWith('"') ? string.Compare(left, right.Trim('"'), StringComparison.OrdinalIgnoreCase)
                : Number(left).CompareTo(decimal.Parse(right, Invariant));
            var holds = m.Groups[2].Value switch
            {
                ">=" => compared >= 0, "<=" => compared <= 0, ">" => compared > 0, "<" => compared < 0,
                "!=" => compared != 0, _ => compared == 0,
            };
            if (!holds) return false;
        }
        return true;
    }

    /// <summary>Whether a voucher type's chain of parents reaches Sales.</summary>
    static bool IsSales(XElement company, string type)
    {
        for (var depth = 0; depth < 10 && type.Length > 0; depth++)
        {
            if (type.Equals("Sales", StringComparison.OrdinalIgnoreCase)) return true;
            var parent = Text(company.Elements("VOUCHERTYPE").FirstOrDefault(t => NameOf(t).Equals(type, StringComparison.OrdinalIgnoreCase)), "PARENT");
            if (parent.Equals(type, StringComparison.OrdinalIgnoreCase)) return false;
            type = parent;
        }
        return false;
    }

    // ---- plumbing

    XElement CompanyOf(XElement? statics)
    {
        var name = Text(statics, "SVCURRENTCOMPANY");
        if (name.Length == 0) return root.Elements("COMPANY").First();   // Tally's own current company
        return Company(name) ?? throw new RequestError($"Company '{name}' is not open");
    }

    XElement? Company(string name) =>
        root.Elements("COMPANY").FirstOrDefault(c => NameOf(c).Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Only the fields asked for: a FETCH of "Address" or "AllLedgerEntries.Amount" brings its whole list.</summary>
    static XElement Fetched(XElement row, HashSet<string> fetch) =>
        new(row.Name, row.Attributes(), row.Elements().Where(e => fetch.Count == 0 || fetch.Contains(e.Name.LocalName.Replace(".LIST", ""))));

    static XElement Envelope(params object[] data) =>
        new("ENVELOPE",
            new XElement("HEADER", new XElement("VERSION", 1), new XElement("STATUS", 1)),
            new XElement("BODY", new XElement("DESC"), new XElement("DATA", data)));

    static string Write(XElement answer)
    {
        var text = new StringBuilder();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { CheckCharacters = false, OmitXmlDeclaration = true, Indent = true }))
            answer.WriteTo(writer);
        return text.ToString();
    }

    static string NameOf(XElement e) => Text(e, "NAME") is { Length: > 0 } name ? name : (string?)e.Attribute("NAME") ?? "";

    static string Text(XElement? e, string name) => e?.Element(name)?.Value.Trim() ?? "";

    static void Set(XElement e, string name, string value)
    {
        if (e.Element(name) is { } existing) existing.Value = value;
        else e.Add(new XElement(name, value));
    }

    static decimal Number(string text) =>
        Regex.Match(text.Replace(",", ""), @"-?\d+(\.\d+)?") is { Success: true } m ? decimal.Parse(m.Value, Invariant) : 0m;
}
