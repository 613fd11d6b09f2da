/*
 * Gathers a plain-text diagnostic report for the connector and leaves it on this machine. Run
 * writes a header from the configuration. DescribeStore then lists the local store's companies and
 * paired phones. RunChecks pings Tally, lists its open companies, reads the licence and times one
 * read of each kind of table per chosen company. It ends with ReadFieldNames, which queries
 * candidate field names and logs every raw request and reply into a second file. Every section
 * appends through one shared line callback into a single StringBuilder, so the report is written
 * once at the end, then opened in the default viewer or shown in a message box.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TallyConnector.Relay;
using TallyConnector.Tally;

namespace TallyConnector;

/// <summary>
/// Writes down, on the office computer itself, what the connector sees: its configuration, the
/// store with every company and paired phone in it, whether Tally answers, which companies and
/// licence it reports, how long a read of each kind of table takes, and which field names Tally
/// answers for.
/// <br/><br/>
/// It does nothing to Tally except ask for data, and it writes one text file beside the others so
/// the whole of it can be sent over in a message.
/// </summary>
internal static class Probe
{
    /// <summary>
    /// Everything runs synchronously on the calling thread, blocking on each Tally request. An
    /// exception from the store or the checks is caught and added as a STOPPED line, so a partial
    /// report is still saved.
    /// </summary>
    public static void Run(Config config)
    {
        var report = new StringBuilder();
        // Every section writes through this local function, which appends one line to the shared
        // report; called with no argument it adds a blank line.
        void line(string s = "") => report.AppendLine(s);

        // The name carries the time only to the minute, and File.WriteAllText replaces an existing
        // file, so two probes in the same minute share one report file.
        var file = Path.Combine(Config.BaseDirectory, $"probe-{DateTime.Now:yyyy-MM-dd-HHmm}.txt");

        line("DalbeLor Tally Connector " + App.Version + " — probe");
        line($"{DateTime.Now:dddd d MMMM yyyy, HH:mm}");
        line("machine     " + Environment.MachineName);
        line("folder      " + Config.BaseDirectory);
        line("tally       " + config.TallyUrl);
        // Only says whether connector.json overrides the relay; the address itself is never
        // written into the report.
        line("relay       " + (config.RelayUrlInFile is null ? "DalbeLor server" : "a test relay set in connector.json"));
        line("set up      " + (config.IsSetUp ? "yes, office " + config.OfficeId : "no"));
        // The property pattern gives the summary only for a login that exists and is complete; a
        // null or partial login prints none.
        line("login       " + (config.Login is { IsComplete: true } login ? login.Summary : "none"));
        line(new string('-', 64));

        // The store is described before the checks, so its details are in the report even when a
        // check throws.
        try
        {
            DescribeStore(config, line);
            line(new string('-', 64));
            RunChecks(config, line);
        }
        catch (Exception e)
        {
            line();
            line("STOPPED: " + e.Message);
        }

        // Tells the catch below which step failed: false means WriteAllText threw, true means the
        // file was written but could not be opened.
        var saved = false;
        try
        {
            File.WriteAllText(file, report.ToString(), new UTF8Encoding(false));
            saved = true;
            Show(file);
        }
        catch (Exception e)
        {
            // When the file cannot be written or opened the whole report is shown in a message
            // box instead, so nothing is lost.
            Tell(report + (saved ? "\n\n(Saved as " + file + ", but it could not be opened: " : "\n\n(Could not save the file: ") + e.Message + ")");
        }
    }

    /// Does nothing to Tally: it only loads the store and reads the folder's configuration, so that the
    /// details live on this computer show on the phone without anybody reading them out by telephone.
    static void DescribeStore(Config config, Action<string> line)
    {
        var store = new Store(Config.StorePath);
        // The RelayLink is built here just to read its State; the PhoneService and SyncEngine
        // handed to it share the one store loaded above.
        var relay = new RelayLink(config, new PhoneService(config, store, new SyncEngine(config, store)));

        line("link        " + relay.State);
        // Which store the pages are actually showing.
        line("store       " + store.Path);

        var companies = store.Summary();
        line($"companies   {companies.Count} in the store");
        // Snapshots is pluralised by hand, and the last-push part is dropped for a company that
        // has never been pushed.
        foreach (var c in companies)
            line($"                    · {c.Name}  seq {c.Seq}, {c.Snapshots} snapshot{(c.Snapshots == 1 ? "" : "s")}" +
                 (c.LastPushedAt is null ? "" : ", last " + c.LastPushedAt + " UTC"));

        var devices = store.Devices();
        line($"phones      {devices.Count} paired");
        // A phone that has never been seen prints never instead of a blank time.
        foreach (var d in devices)
            line($"                    · {d.Name}  since {d.CreatedAt} UTC, last seen {d.LastSeenAt ?? "never"}");
    }

    /// <summary>
    /// Each stage gates the next. Without a ping answer it prints setup hints and returns. With no
    /// open company it returns after the list. So the licence and table reads run only against an
    /// answering Tally with at least one company.
    /// </summary>
    static void RunChecks(Config config, Action<string> line)
    {
        // One stopwatch serves every untimed-by-Time step here and is restarted before each, so
        // each printed figure covers only that step.
        var engine = new SyncEngine(config, new Store(Config.StorePath));
        var clock = Stopwatch.StartNew();

        var reachable = engine.Tally.PingAsync().GetAwaiter().GetResult();
        // On failure the figure is however long the ping took to give up.
        line($"ping                {(reachable ? "OK" : "FAILED")}  {clock.ElapsedMilliseconds} ms");
        if (!reachable)
        {
            line("");
            line("Tally did not answer. Check:");
            line("  1. Tally is open.");
            line("  2. F1 > Settings > Connectivity > Client/Server configuration");
            line("     \"TallyPrime acts as\" = Both, Port = 9000.");
            return;
        }

        clock.Restart();
        var companies = engine.ListCompaniesAsync().GetAwaiter().GetResult();
        line($"companies           {companies.Count}  {clock.ElapsedMilliseconds} ms");
        // The books-from date uses the invariant culture, so month names read the same on any
        // locale; a missing date shows as ?, and GSTIN appears only when non-empty.
        foreach (var c in companies)
            line($"                    · {c.Name}  (books from {c.BooksFrom?.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "?"}" +
                 (c.Gstin.Length > 0 ? $", GSTIN {c.Gstin}" : "") + ")");
        if (companies.Count == 0) { line(""); line("No company is open in Tally, so nothing further can be read."); return; }

        // The licence is read against the first configured company even if Tally does not have it
        // open, falling back to Tally's first company only when none is configured.
        var company = config.Companies.FirstOrDefault() ?? companies[0].Name;

        // Which copy of Tally is answering.
        clock.Restart();
        var licence = engine.ReadLicenceAsync(company).GetAwaiter().GetResult();
        // A null licence is reported as unreadable and the checks carry on.
        if (licence is null)
            line($"licence             could not read  {clock.ElapsedMilliseconds} ms");
        else
        {
            line($"licence             {licence.Edition}  {clock.ElapsedMilliseconds} ms");
            line("                    serial      " + licence.SerialNumber);
            line("                    educational " + (licence.IsEducational ? "Yes" : "No"));
            line("                    bindable    " + (licence.BindableSerial ?? "(none — educational)"));
            if (licence.AdminEmail.Length > 0)
                line("                    admin email " + licence.AdminEmail);
        }

        // Configured names not open in Tally are dropped, so this list can be empty. Then no
        // tables are timed and the field-name reads below fall back to Tally's first company. With
        // nothing configured, only Tally's first company is checked.
        List<string> asked = config.Companies.Count > 0 ? config.Companies.Where(n => companies.Any(c => c.Name == n)).ToList()
                                                        : [companies[0].Name];
        foreach (var c in asked)
        {
            line("");
            line("--- " + c + " ---");

            // Each read is its own Time call, so one failing table is logged and the rest still
            // run.
            Time(line, "voucher types", () =>
            {
                var xml = engine.Tally.PostAsync(TallyRequests.VoucherTypes(c), "voucher types").GetAwaiter().GetResult();
                return $"{TallyReader.VoucherTypeParents(xml).Count} types";
            });

            // Filled by the groups step and read by the ledgers step, so the two must stay in this
            // order; if groups fails, ledgers are read with whatever the map holds.
            var primaryOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Time(line, "groups", () =>
            {
                var xml = engine.Tally.PostAsync(TallyRequests.Groups(c), "groups").GetAwaiter().GetResult();
                var groups = TallyReader.Groups(xml);
                // Resolves each group's primary group in place, before the map above is filled
                // from them.
                TallyReader.ResolvePrimaryGroups(groups);
                foreach (var g in groups)
                    primaryOf[g.Name] = g.PrimaryGroup;
                // A group counts as unresolved when it is left with no primary group, or one whose
                // name still contains Primary in any case. The closing note in the report expects
                // this to be 0.
                var unresolved = groups.Count(g => g.PrimaryGroup.Length == 0 || g.PrimaryGroup.Contains("Primary", StringComparison.OrdinalIgnoreCase));
                var primaries = groups.Select(g => g.PrimaryGroup).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                return $"{groups.Count:N0} in {primaries} primary groups, {unresolved} unresolved";
            });

            Time(line, "ledgers", () =>
            {
                var xml = engine.Tally.PostAsync(TallyRequests.Ledgers(c), "ledgers").GetAwaiter().GetResult();
                var ledgers = TallyReader.Ledgers(xml, primaryOf, config.FlipLedgerSign);
                // Picks the asset or cash ledger with the largest absolute balance, and below the
                // income or sales one. The sign check then has one of each to show. Ordering by
                // absolute value keeps the choice independent of sign.
                var bank = ledgers.OrderByDescending(r => Math.Abs(r.ClosingBalance))
                                  .FirstOrDefault(r => r.PrimaryGroup.Contains("Asset", StringComparison.OrdinalIgnoreCase) ||
                                                       r.PrimaryGroup.Contains("Cash", StringComparison.OrdinalIgnoreCase));
                var sales = ledgers.OrderByDescending(r => Math.Abs(r.ClosingBalance))
                                   .FirstOrDefault(r => r.PrimaryGroup.Contains("Income", StringComparison.OrdinalIgnoreCase) ||
                                                        r.PrimaryGroup.Contains("Sales", StringComparison.OrdinalIgnoreCase));
                // Either bracket is left out when no ledger of that kind exists.
                var also = string.Empty;
                if (bank is not null) also += $"  [asset {bank.Name} = {bank.ClosingBalance:N2}]";
                if (sales is not null) also += $"  [income {sales.Name} = {sales.ClosingBalance:N2}]";
                return $"{ledgers.Count:N0}{also}";
            });

            Time(line, "stock items", () =>
            {
                var xml = engine.Tally.PostAsync(TallyRequests.StockItems(c), "stock items").GetAwaiter().GetResult();
                var items = TallyReader.StockItems(xml, config.FlipStockSign);
                // The total is taken after the configured sign flip has been applied to each item.
                var value = items.Sum(r => r.ClosingValue);
                return $"{items.Count:N0}, closing value {value:N2}";
            });

            Time(line, "bills", () =>
            {
                var xml = engine.Tally.PostAsync(TallyRequests.Bills(c), "bills").GetAwaiter().GetResult();
                return $"{TallyReader.Bills(xml, config.FlipBillSign).Count:N0} outstanding";
            });

            // Voucher data carries every ledger line, which is the heavy part; it is read from the
            // start of the financial year to today.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // From April onward this is 1 April of the current year, otherwise of the previous
            // one: in February the range starts the April before, in May it starts this April.
            var from = new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);   // start of the Indian financial year
            Time(line, $"vouchers {from:d MMM yy}+", () =>
            {
                // Voucher types are asked for again inside this step, so its timing includes that
                // request as well as the vouchers.
                var parents = TallyReader.VoucherTypeParents(engine.Tally.PostAsync(TallyRequests.VoucherTypes(c), "voucher types").GetAwaiter().GetResult());
                var xml = engine.Tally.PostAsync(TallyRequests.Vouchers(c, from, today), "vouchers").GetAwaiter().GetResult();
                var rows = TallyReader.Vouchers(xml, parents);
                var entries = rows.Sum(r => r.Entries.Count);
                var items = rows.Sum(r => r.Items.Count);
                // A voucher is unbalanced when its signed ledger amounts sum to more than 0.005
                // either way; debits and credits must carry opposite signs for a correct voucher
                // to sum to zero.
                var unbalanced = rows.Count(r => Math.Abs(r.Entries.Sum(e => e.Amount)) > 0.005m);
                // The unbalanced count is omitted when no vouchers were read.
                return $"{rows.Count:N0} vouchers, {entries:N0} ledger lines, {items:N0} stock lines" +
                       (rows.Count > 0 ? $", {unbalanced:N0} unbalanced" : "");
            });
        }

        // Where the bank details, the declaration and the jurisdiction line are stored, read against
        // the first company asked about.
        ReadFieldNames(engine, asked.FirstOrDefault() ?? companies[0].Name, clock, line);

        // Fixed guidance, printed whenever the checks get this far, explaining how to read three
        // of the figures above.
        line("");
        line("Three numbers decide whether this is working:");
        line("  unresolved groups   should be 0. Anything else means the 0x04 root");
        line("                      sentinel was not recognised and no report can classify.");
        line("  asset / income      balances are stored DEBIT-POSITIVE, so an asset must be");
        line("                      POSITIVE and income NEGATIVE above. (Tally itself sends");
        line("                      them the other way round; that is what the negation is");
        line("                      for.) Both the same sign means a sign flip is wrong.");
        line("  unbalanced          should be 0 or very near it. Anything else means the");
        line("                      ledger lines are read wrongly, not that Tally is wrong.");
    }

    /// <summary>
    /// A member name expected not to exist, queried first as a control so the report can show how
    /// Tally answers an unknown field.
    /// </summary>
    const string ControlMember = "DalbeLorNoSuchField";

    /// <summary>
    /// Asked together in one ledger collection; a ledger is listed as having bank details when any
    /// of these is non-blank.
    /// </summary>
    static readonly string[] BankFields = ["BankAccHolderName", "BankDetails", "IFSCode", "BranchName"];

    /// <summary>
    /// Candidate voucher-type members, each asked in a request of its own, so an unknown name
    /// empties only its own answer.
    /// </summary>
    static readonly string[] DeclarationMembers =
        ["Declaration", "PrintDeclaration", "Jurisdiction", "PrintJurisdiction",
         "DefaultBank", "DefaultBankName", "BankName", "PrintBankName", "DefaultPrintBank",
         "BankLedgerName", "DefaultBankLedger"];

    /// <summary>
    /// Asks Tally for the bank fields of the ledgers, then for a name that does not exist as a
    /// control, then for each candidate member of the voucher types on its own. Every request and
    /// answer is saved to a fields file beside the report. A failure here stops nothing.
    /// </summary>
    static void ReadFieldNames(SyncEngine engine, string company, Stopwatch clock, Action<string> line)
    {
        // Shares the report's minute stamp but is appended to, so a second probe in the same
        // minute adds to the same fields file.
        var path = Path.Combine(Config.BaseDirectory, $"fields-{DateTime.Now:yyyy-MM-dd-HHmm}.txt");

        void save(string text) => File.AppendAllText(path, text + Environment.NewLine + Environment.NewLine, new UTF8Encoding(false));

        // Saves the request before sending, then the reply or the error. A failure is also written
        // into the report and returns null, which the callers below treat as nothing to parse.
        string? query(string label, string xml)
        {
            save($"----- {label} -----{Environment.NewLine}{xml}");
            try
            {
                clock.Restart();
                var reply = engine.Tally.PostRawAsync(xml, label).GetAwaiter().GetResult();
                // Only the saved copy is cut at 40,000 characters; the full reply is still
                // returned for parsing.
                save(reply.Length > 40000 ? reply[..40000] + Environment.NewLine + "... cut" : reply);
                return reply;
            }
            catch (Exception e)
            {
                save("FAILED: " + e.Message);
                line($"                      {label}: {e.Message}");
                return null;
            }
        }

        line("");
        line($"fields              the bank details, the declaration and the");
        line($"                    jurisdiction line");

        // All four bank fields in one collection.
        var bank = query("bank ledgers", TallyRequests.ProbeCollection(company, "Ledger", ["Name", "Parent", ..BankFields]));
        if (bank is not null)
        {
            // Taken right after the query returns, so parsing time is not counted.
            var ms = clock.ElapsedMilliseconds;
            var rows = Rows(bank, "LEDGER").ToList();
            // All rows are counted, but at most eight ledgers with a non-blank bank field are
            // listed.
            var filled = rows.Where(row => BankFields.Any(f => ValueOf(row, f).Length > 0)).Take(8).ToList();
            line($"{new string(' ', 20)}· ledgers  {rows.Count:N0} read, {filled.Count} with bank details  {ms:N0} ms");
            if (rows.Count == 0)
                line($"{new string(' ', 24)}no rows at all, so one of the four names is wrong - ask them singly");
            foreach (var row in filled)
            {
                line($"{new string(' ', 24)}    {NameOf(row)}  ({ValueOf(row, "PARENT")})");
                foreach (var field in BankFields)
                {
                    var value = ValueOf(row, field);
                    if (value.Length > 0)
                        line($"{new string(' ', 24)}        {field,-18} = {Shorten(value)}");
                }
            }
        }

        // A name that does not exist first, so a blank answer below can be told from a wrong name.
        int control = Rows(query("VoucherType." + ControlMember,
                                 TallyRequests.ProbeCollection(company, "VoucherType", ["Name", "Parent", ControlMember])) ?? "", "VOUCHERTYPE").Count();
        // A failed control query becomes an empty string with no DATA tag, so it counts as 0 rows
        // and reads as the first case below.
        line($"{new string(' ', 20)}· control {ControlMember}  {control} rows");
        line(control == 0
            ? $"{new string(' ', 24)}an unknown name empties the collection, so \"blank\" below means the field is real and nothing has been typed into it"
            : $"{new string(' ', 24)}Tally answers even for a name that does not exist, so \"blank\" below proves nothing - only a value does");

        foreach (var member in DeclarationMembers)
        {
            var xml = query("VoucherType." + member,
                            TallyRequests.ProbeCollection(company, "VoucherType", ["Name", "Parent", member]));
            // A failed request was already reported by query, so it is skipped here.
            if (xml is null) continue;
            var rows = Rows(xml, "VOUCHERTYPE").ToList();
            // At most three voucher types with a non-blank value are shown; blank-on-all is
            // reported only when rows came back.
            var filled = rows.Select(row => (name: NameOf(row), value: ValueOf(row, member))).Where(found => found.value.Length > 0).Take(3).ToList();
            var shown = rows.Count == 0 ? "no rows at all"
                      : filled.Count > 0 ? string.Join("  ·  ", filled.Select(f => f.name + " = " + Shorten(f.value)))
                      : $"blank on all {rows.Count}";
            line($"{new string(' ', 20)}· VoucherType.{member,-18} {shown}");
        }

        line($"                    saved as {Path.GetFileName(path)}");
    }

    /// <summary>
    /// Each element of this name after the answer's DATA tag, as raw text, one at a time.
    /// </summary>
    static IEnumerable<string> Rows(string answer, string element)
    {
        // Searching starts at DATA, so same-named elements earlier in the answer are ignored;
        // without a DATA tag nothing is yielded.
        var data = answer.IndexOf("<DATA>", StringComparison.OrdinalIgnoreCase);
        if (data < 0) yield break;

        var open = "<" + element + " ";   // with the space, so longer tag names that begin the same do not match
        var close = "</" + element + ">";
        var start = answer.IndexOf(open, data, StringComparison.OrdinalIgnoreCase);
        while (start >= 0)
        {
            // A row runs from its opening tag to the first closing tag after it, and the next
            // search starts at that closing tag. An unclosed row ends the sequence.
            var end = answer.IndexOf(close, start, StringComparison.OrdinalIgnoreCase);
            if (end < 0) yield break;
            yield return answer[start..(end + close.Length)];
            start = answer.IndexOf(open, end, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Matches the first element of this tag, attributes allowed, whose content holds no '&lt;',
    /// and returns that text trimmed. With no match it returns an empty string. Case is ignored, so
    /// PARENT finds Parent.
    /// </summary>
    static string ValueOf(string block, string tag)
    {
        var match = Regex.Match(block, $"<{Regex.Escape(tag)}[^>]*>([^<]*)</{Regex.Escape(tag)}>", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Reads the row's NAME attribute; on no match Groups[1].Value is an empty string, not null.
    /// </summary>
    static string NameOf(string block) =>
        Regex.Match(block, @"\bNAME=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value;

    /// <summary>
    /// Line breaks become spaces, then anything over 60 characters keeps its first 60 plus an
    /// ellipsis: a 75-character declaration shows 60 and "…".
    /// </summary>
    static string Shorten(string s)
    {
        var flat = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return flat.Length <= 60 ? flat : flat[..60] + "…";
    }

    /// <summary>
    /// The label is padded to 19 columns so results line up. An exception is written as FAILED with
    /// its message instead of ending the checks.
    /// </summary>
    static void Time(Action<string> line, string label, Func<string> work)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            var result = work();
            line($"{label,-19} {result}  {clock.ElapsedMilliseconds:N0} ms");
        }
        catch (Exception e)
        {
            line($"{label,-19} FAILED  {clock.ElapsedMilliseconds:N0} ms");
            line("                    " + e.Message);
        }
    }

    /// <summary>
    /// A failure to start the viewer propagates to Run, which then shows the report in a message
    /// box.
    /// </summary>
    static void Show(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });   // opens in the default program for text files
    }

    /// <summary>
    /// Used only when the report could not be saved or opened, so the whole text still reaches the
    /// user.
    /// </summary>
    static void Tell(string text) =>
        MessageBox.Show(text, "Probe", MessageBoxButtons.OK, MessageBoxIcon.Information);
}
