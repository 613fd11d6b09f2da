using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using TallyConnector.Relay;
using TallyConnector.Tally;

namespace TallyConnector;

// One run of the connector: for every chosen company, read it from Tally (in full, or only what changed since the
// last AlterID that was kept), hand the snapshot to the store, and remember the closing baselines the next pass
// compares against.
public sealed class SyncEngine
{
    private Config _config;
    private Store _store;

    // The shape version of what is kept for each company. Bumping it makes the next run read that company in full once.
    public const int MasterRulesGeneration = 3;

    private readonly TallyClient _tally;
    private readonly SemaphoreSlim _gate;              // one run at a time: the background timer and the Sync button
    private readonly ConcurrentDictionary<string, DateTime> _lastRead;    // company -> when it was last read or found unchanged
    // Last change counters a company was read at. Lets watch-mode skip companies that were not edited.
    private readonly ConcurrentDictionary<string, CompanyCounters> _readAt = new(StringComparer.OrdinalIgnoreCase);

    // Watch-mode remembers whether it was already failing, so a closed Tally logs once, not on every tick.
    private bool _watchFailing;

    public SyncEngine(Config config, Store store)
    {
        _config = config;
        _store = store;
        _tally = new TallyClient(_config.TallyUrl, TimeSpan.FromSeconds(_config.RequestTimeoutSeconds));
        _gate = new SemaphoreSlim(1, 1);
        _lastRead = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    }

    public TallyClient Tally => _tally;
    public Store Store => _store;


    // Just the company names Tally has open right now. The settings window asks this.
    public async Task<List<CompanyRow>> ListCompaniesAsync(CancellationToken ct = default)
    {
        XDocument doc = await _tally.PostAsync(TallyRequests.CompanyList(), "company list", ct);
        return TallyReader.Companies(doc);
    }

    /// <summary>The change counters of every company Tally has open, in one request.</summary>
    private async Task<Dictionary<string, CompanyCounters>> CountersAsync(CancellationToken ct)
    {
        XDocument doc = await _tally.PostAsync(TallyRequests.CompanyCounters(), "change counters", ct);
        return TallyReader.Counters(doc);
    }

    /// <summary>
    /// Watch-mode tick: one request for the change counters of every open company, and a full read only for the
    /// chosen companies whose counters moved since they were last read. A company whose counters are unchanged is
    /// only stamped as fresh. A failure is logged once, and again only after Tally has answered in between.
    /// </summary>
    public async Task<List<WatchResult>> WatchAsync(CancellationToken ct = default)
    {
        var results = new List<WatchResult>();
        if (_config.Companies.Count == 0) return results;
        // A tick that finds the gate taken just skips: the gate, not the timer, is what keeps two walks off Tally at once.
        if (!await _gate.WaitAsync(TimeSpan.Zero, ct)) return results;

        try
        {
            Dictionary<string, CompanyCounters> counters = await CountersAsync(ct);
            foreach (string company in _config.Companies)
            {
                ct.ThrowIfCancellationRequested();
                if (!counters.TryGetValue(company, out CompanyCounters? now))
                    continue;                                 // that company is not open as a tab right now
                // Equal counters mean nothing was edited since the last read, so only the
                // freshness stamp moves. That keeps phones from triggering a re-read of a company
                // the tick already found unchanged.
                if (_readAt.TryGetValue(company, out CompanyCounters? at) && at == now) { _lastRead[company] = DateTime.UtcNow; continue; }

                (CompanySnapshot snapshot, Baselines baselines) = await ReadCompanyAsync(company, null, ct);
                string message = Keep(company, snapshot, baselines);
                // The counters are remembered only after Keep returns. If the read or the store
                // throws, the company still looks changed, and the next tick reads it again.
                _readAt[company] = now;
                App.Log($"{company}: changed in Tally - {message}");
                results.Add(new WatchResult(company, message, snapshot.TotalRows));
            }
            // This is reached only when the whole tick got through. One good tick clears the
            // failing flag, so the next failure is logged again.
            if (_watchFailing) { _watchFailing = false; App.Log("watch: Tally is answering again"); }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is TallyRequestException or SqliteException or IOException)
        {
            // Only the first failure in a run of failures is logged. The catch covers the whole
            // loop, so one failing company ends this tick for the companies after it.
            if (!_watchFailing) { _watchFailing = true; App.Log($"watch: {ex.Message} (will keep trying quietly)"); }
        }
        finally { _gate.Release(); }
        return results;
    }

    /// <summary>The licence and version facts of a company, or nulls where Tally keeps them somewhere else.</summary>
    public Task<TallyLicence> ReadLicenceAsync(string? company = null, CancellationToken ct = default) =>
        TallyLicence.ReadAsync(_tally, company, ct);

    /// <summary>One full pass: read every chosen company that is open in Tally, keep what changed, record the results.</summary>
    public async Task<List<SyncResult>> RunAsync(IProgress<SyncProgress>? progress = null, CancellationToken ct = default)
    {
        var results = new List<SyncResult>();
        if (_config.Companies.Count == 0)
        {
            progress?.Report(new SyncProgress("No companies chosen yet.", IsError: true));
            return results;
        }

        // Unlike watch-mode, a sweep the user asked for waits for the gate with no deadline. Only
        // the token can abandon it.
        await _gate.WaitAsync(ct);   // a sweep that raced the timer waits its turn
        try { return await RunLockedAsync(results, progress, ct); }
        finally { _gate.Release(); }
    }

    private async Task<List<SyncResult>> RunLockedAsync(List<SyncResult> results, IProgress<SyncProgress>? progress, CancellationToken ct)
    {
        // One request for every open company's counters, before anything else: a company that is not open is
        // skipped, and the counters of the ones read are remembered for watch-mode.
        Dictionary<string, CompanyCounters> counters = await CountersAsync(ct);

        foreach (string company in _config.Companies)
        {
            ct.ThrowIfCancellationRequested();
            if (!counters.TryGetValue(company, out CompanyCounters? countersNow))
            {
                // Only companies open in Tally can be read; the company is picked up on the first pass after it is opened.
                progress?.Report(new SyncProgress($"{company}: not open in Tally, skipped. Open it in Tally to sync it.", false));
                App.Log($"{company}: not open in Tally, skipped");
                results.Add(new SyncResult(company, false, "not open in Tally, skipped", 0));
                continue;
            }
            try
            {
                progress?.Report(new SyncProgress($"{company}: reading Tally…"));
                (CompanySnapshot snapshot, Baselines baselines) = await ReadCompanyAsync(company, progress, ct);
                string message = Keep(company, snapshot, baselines);
                // These are the counters taken before the read began. An edit made during the read
                // therefore shows up as a change on the next tick, not as already seen.
                _readAt[company] = countersNow;
                progress?.Report(new SyncProgress($"{company}: {message}"));
                App.Log($"{company}: {message}");
                results.Add(new SyncResult(company, true, message, snapshot.TotalRows));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is TallyRequestException or SqliteException or IOException)
            {
                progress?.Report(new SyncProgress($"{company}: {ex.Message}", IsError: true));
                App.Log($"{company}: FAILED {ex.Message}");
                results.Add(new SyncResult(company, false, ex.Message, 0));
            }
        }
        return results;
    }

    private string Keep(string company, CompanySnapshot snapshot, Baselines baselines)
    {
        // Accept is called before any baseline is saved. If the store throws, the old closings and
        // AlterID stay, and the next pass diffs against what was really kept.
        Store.AcceptResult stored = _store.Accept(snapshot);

        // The letterhead counts as sent only once the store has accepted the snapshot, so a snapshot that was not
        // stored leaves it to be sent again on a later pass.
        if (stored.Stored) _config.LetterheadSent[company] = snapshot.Letterhead;
        // The baselines move even when the store reported nothing changed. They record what Tally
        // held on this pass, not what was sent.
        _config.LastClosing[company] = baselines.Ledgers;
        _config.LastStockClosing[company] = baselines.Stock;
        // The generation is recorded only after a full read. A delta pass never satisfies a
        // generation bump.
        if (snapshot.IsFull) _config.MasterRules[company] = MasterRulesGeneration;
        // The AlterID only ever moves forward. A missing entry counts as 0, so the first pass
        // always records its maximum.
        if (snapshot.MaxAlterId > _config.LastAlterId.GetValueOrDefault(company)) _config.LastAlterId[company] = snapshot.MaxAlterId;
        // One save covers the letterhead, closings, AlterID, the group parents and the GSTIN that
        // ReadCompanyAsync put in the config.
        _config.Save();
        _lastRead[company] = DateTime.UtcNow;

        // An unstored snapshot still counts as a read: its baselines and freshness stamp were
        // taken above.
        if (!stored.Stored) return "nothing changed in Tally";
        string message = $"{snapshot.Describe()} kept — {stored.Rows:N0} rows, {stored.Kb} KB compressed";
        if (stored.Pruned > 0) message += $", {stored.Pruned} old snapshot{(stored.Pruned == 1 ? "" : "s")} cleared";
        return message;
    }

    /// <summary>Answer the phone's "is the data current" question against what this machine read from Tally.</summary>
    /// <returns>Whether a live re-read happened, so callers can trace once per visit instead of once per poll.</returns>
    public async Task<bool> EnsureFreshAsync(string company, TimeSpan maxAge, CancellationToken ct)
    {
        if (!IsStale(company, maxAge)) return false;
        // This check comes after the staleness check, so a company that was never chosen is never
        // read on a phone's behalf. Its answer is always false.
        if (!_config.Companies.Contains(company)) return false;

        // One read serves every device that asks. The gate wait has a deadline because a phone is still holding an
        // HTTP request open behind this.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(25), ct)) return false;
        try
        {
            // The staleness check is repeated inside the gate. Several phones that queued for the
            // same company get one read: the first refreshes, and the rest find it fresh.
            if (!IsStale(company, maxAge)) return false;        // a background tick got there first

            // The counters are the cheap question, so a company nobody edited costs one small request and one stamp.
            Dictionary<string, CompanyCounters> change = await CountersAsync(ct);
            // A chosen company that is not open is stamped fresh. Phones polling it then do not
            // ask Tally for counters on every poll until maxAge passes again.
            if (!change.TryGetValue(company, out CompanyCounters? counters)) { _lastRead[company] = DateTime.UtcNow; return false; }
            // Nothing has been edited since the last read, so what this machine kept is still current.
            if (_readAt.TryGetValue(company, out CompanyCounters? at) && at == counters) { _lastRead[company] = DateTime.UtcNow; return false; }
            (CompanySnapshot snapshot, Baselines baselines) = await ReadCompanyAsync(company, null, ct);
            string message = Keep(company, snapshot, baselines);
            _readAt[company] = counters;
            App.Log($"{company}: refreshed for a phone — {message}");
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is TallyRequestException or SqliteException or IOException)
        {
            // The phone is answered from the data already kept.
            App.Log($"{company}: refresh for a phone FAILED {ex.Message}");
            return false;
        }
        finally { _gate.Release(); }
    }

    private readonly ConcurrentDictionary<string, DateTime> _historyStarted = new(StringComparer.OrdinalIgnoreCase);
    private const int NumberingDays = 120;

    /// <summary>
    /// Read the vouchers Tally keeps for an arbitrary date range, on demand, in the background.
    ///
    /// Returns false only when the company is not one of the chosen ones. A read of the same range started less than
    /// ten minutes ago is not started again, so a dashboard sitting open does not re-read a year of vouchers on every
    /// poll; a failed read may be started again at once.
    /// </summary>
    public bool RequestHistory(string company, DateOnly from, DateOnly to)
    {
        if (!_config.Companies.Contains(company)) return false;
        // The key holds the company and both Tally-formatted dates, so a different range for the
        // same company is its own read.
        string key = $"{company}|{TallyRequests.TallyDate(from)}|{TallyRequests.TallyDate(to)}";
        // A repeat within ten minutes still answers true, because the read is considered in hand.
        // The check and the stamp are made under one lock, before the task runs, so two requests
        // arriving together start only one read.
        lock (_historyStarted)
        {
            if (_historyStarted.TryGetValue(key, out DateTime started) && DateTime.UtcNow - started < TimeSpan.FromMinutes(10)) return true;
            _historyStarted[key] = DateTime.UtcNow;
        }
        _ = Task.Run(async () =>
        {
            try { await ReadHistoryAsync(company, from, to, CancellationToken.None); }
            catch (Exception ex)
            {
                // Removing the key lets the next request start at once, instead of waiting out the
                // ten minutes.
                _historyStarted.TryRemove(key, out _);    // a failure is worth one immediate retry, not a ten-minute silence
                App.Log($"{company}: history {from:d-MMM-yyyy} to {to:d-MMM-yyyy} FAILED {ex.Message}");
            }
        });
        return true;
    }

    /// <summary>
    /// One range of vouchers, stored on its own (IsFull = false, range recorded on the snapshot) so the company
    /// snapshot already kept with its masters and closing balances is not displaced by a voucher read.
    /// </summary>
    private async Task ReadHistoryAsync(string company, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // There is no deadline here: a history read queues behind sweeps and postings for as long
        // as they take.
        await _gate.WaitAsync(ct);
        try
        {
            XDocument typeDoc = await _tally.PostAsync(TallyRequests.VoucherTypes(company), "voucher types", ct);
            Dictionary<string, string> typeParents = TallyReader.VoucherTypeParents(typeDoc);
            XDocument doc = await _tally.PostAsync(TallyRequests.Vouchers(company, from, to), "vouchers (history)", ct);
            // AlterIDs and baselines are left alone, so a history read never changes what the next
            // delta pass compares against.
            var snapshot = new CompanySnapshot
            {
                Company = company,
                IsFull = false,
                VouchersFrom = from,
                VouchersTo = to,
                Vouchers = TallyReader.Vouchers(doc, typeParents),
            };
            Store.AcceptResult stored = _store.Accept(snapshot);
            App.Log($"{company}: history {from:d-MMM-yyyy} to {to:d-MMM-yyyy} - {snapshot.Vouchers.Count:N0} vouchers{(stored.Stored ? "" : " (none to send)")}");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Post a phone entry into Tally as a voucher, and say whether Tally actually created it.
    ///
    /// One application at a time: the write takes the same gate as the reads, so a sweep cannot count vouchers
    /// while a new one is being typed into them. In Tally's HTTP interface the outcome is the CREATED element, and
    /// a none is a failure even when the envelope arrived with status 200: an unknown ledger, an item in the wrong
    /// unit, or a batch that does not reconcile is an ERROR or an EXCEPTION.
    /// </summary>
    public async Task<PostResult> PostEntryAsync(string company, PhoneEntry entry, CancellationToken ct, SalesPlan? plan = null)
    {
        // A posting waits up to a minute for a running sweep. After that it gives up with a busy
        // message instead of leaving the phone hanging.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(60), ct))
            return new PostResult(false, "", "The connector is busy reading Tally; try again in a minute.");
        try
        {
            // The sales numbering and the party's details are read before the import, from the machine the invoice
            // is about to be created on. If they cannot be read, the invoice is sent without them.
            if (!entry.IsMoney && plan is null)
            {
                try { plan = await PlanSalesCoreAsync(company, entry, ct); }
                catch (TallyRequestException tex)
                {
                    App.Log($"{company}: sales details not read for {entry.Ref} ({tex.Message}); sending the invoice without them");
                }
            }

            // Only the entries that move stock name a godown: the one called Main Location, else one whose name
            // starts with "main", else a top-level one, else the first listed. If the list cannot be read, Main
            // Location is used.
            string defaultGodown = "Main Location";
            if (entry.NeedsGodown)
            {
                try
                {
                    List<(string Name, string Parent)> godowns = TallyReader.Godowns(await _tally.PostAsync(TallyRequests.Godowns(company), "godowns", ct));
                    // The choice runs in this order: the name "Main Location" in any case, then a
                    // name starting with "main", then a godown with no parent, then the first
                    // listed. An empty list keeps "Main Location".
                    defaultGodown = godowns.FirstOrDefault(g => g.Name.Equals("Main Location", StringComparison.OrdinalIgnoreCase)).Name
                                    is { Length: > 0 } main
                        ? main
                        : godowns.FirstOrDefault(g => g.Name.StartsWith("main", StringComparison.OrdinalIgnoreCase)).Name
                           is { Length: > 0 } startsWithMain
                            ? startsWithMain
                            : godowns.FirstOrDefault(g => g.Parent.Length == 0).Name is { Length: > 0 } root
                                ? root
                                : godowns.Count > 0 ? godowns[0].Name : defaultGodown;
                }
                catch (TallyRequestException gex)
                {
                    App.Log($"{company}: godowns not read for {entry.Ref} ({gex.Message}); using {defaultGodown}");
                }
            }

            // An ALREADY POSTED check, before anything is imported: a device that retries a write that already
            // landed reads its own entry straight back off the machine instead of putting the voucher in twice.
            string? existing = await NumberForRefAsync(company, entry, "already posted?", ct);
            if (existing is not null)
            {
                App.Log($"{company}: {entry.Ref} is already in Tally as {(existing.Length > 0 ? existing : "a voucher with no number")}; not posted again");
                // An existing voucher with no number still counts as a success, with an empty
                // number.
                return new PostResult(true, existing, "");
            }

            XDocument doc = await _tally.PostAsync(entry.ImportXml(company, defaultGodown, plan), $"import {entry.Kind}", ct);
            // A missing CREATED element reads as "0", so an envelope without it counts as not
            // created.
            string created = doc.Descendants("CREATED").Select(e => e.Value.Trim()).FirstOrDefault() ?? "0";
            string errors = doc.Descendants("ERRORS").Select(e => e.Value.Trim()).FirstOrDefault() ?? "0";
            string exceptions = doc.Descendants("EXCEPTIONS").Select(e => e.Value.Trim()).FirstOrDefault() ?? "0";

            // Only the exact text "1" counts as created. One entry makes one voucher, so any other
            // count is a failure.
            if (created != "1")
            {
                // Never reported without somewhere to look: an exception is a voucher Tally set aside for a person to resolve.
                App.Log($"{company}: import of {entry.Ref} not created (created {created}, errors {errors}, exceptions {exceptions})");
                string advice = exceptions != "0"
                    ? "Tally set the voucher aside as an exception. In Tally press Alt+O, then Exceptions, to read the reason against it; do not resolve it there, or the entry is made twice."
                    : "Check the ledgers and items exist in Tally.";
                return new PostResult(false, "", $"Tally did not create the voucher (created {created}, errors {errors}, exceptions {exceptions}). {advice}");
            }

            // Numbered from what is in Tally now, not from the document above; the planned number is the fallback.
            string number = await NumberForRefAsync(company, entry, "posted entry", ct) ?? string.Empty;
            if (number.Length == 0 && plan?.Number is { Length: > 0 }) number = plan.Number;
            // MinValue makes IsStale true for any maxAge, so the next phone request re-reads after
            // a posting.
            _lastRead[company] = DateTime.MinValue;   // the dashboard should re-read on its next open
            App.Log($"{company}: posted phone entry {entry.Ref} as {entry.Kind} {number}");
            return new PostResult(true, number, "");
        }
        catch (TallyRequestException ex)
        {
            // Tally rejected the posting outright; the voucher was not created.
            App.Log($"{company}: import of {entry.Ref} FAILED {ex.Message}");
            return new PostResult(false, "", ex.Message);
        }
        finally { _gate.Release(); }
    }

    /// <summary>The voucher number of the newest voucher in Tally carrying this entry's reference stamp,
    /// looking at the entry's own day only. Null when the entry has no reference, its date cannot be read, no
    /// such voucher exists, or the day's vouchers could not be read; empty when the voucher has no number.</summary>
    private async Task<string?> NumberForRefAsync(string company, PhoneEntry entry, string what, CancellationToken ct)
    {
        // Without a reference there is nothing to match in narrations. Null here means "not
        // found", so the import goes ahead.
        if (entry.Ref.Length == 0) return null;
        // The date must be exactly yyyy-MM-dd. Any other shape skips both the duplicate check and
        // the number read-back.
        if (!DateOnly.TryParseExact(entry.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)) return null;
        try
        {
            XDocument types = await _tally.PostAsync(TallyRequests.VoucherTypes(company), "voucher types", ct);
            XDocument doc = await _tally.PostAsync(TallyRequests.Vouchers(company, day, day), $"vouchers ({what})", ct);
            VoucherRow? row = TallyReader.Vouchers(doc, TallyReader.VoucherTypeParents(types))
                .LastOrDefault(v => v.Narration.Contains($"[{entry.Ref}]", StringComparison.Ordinal));
            // Null means no voucher carries the stamp. An empty string means a voucher was found
            // but has no number. Callers rely on this difference.
            return row?.VoucherNumber ?? (row is null ? null : "");
        }
        catch (TallyRequestException ex)
        {
            App.Log($"{company}: {entry.Ref} - could not read the day's vouchers ({what}): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The company's own sales-side voucher types with their live numbering, for the Sales Reports dialog.
    /// Null when the connector stays busy for more than twenty seconds.
    /// </summary>
    public async Task<List<SalesType>?> ReadSalesTypesAsync(string company, CancellationToken ct)
    {
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(20), ct)) return null;
        try { return await SalesTypesCoreAsync(company, ct); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Everything a phone report needs that only this machine can learn, for one entry: its voucher type and the
    /// number Tally would hand out next, and the party ledger's mailing details for the invoice's billing block.
    /// Null for a money entry or when the connector stays busy; the party details are null when the party ledger
    /// is not in Tally.
    /// </summary>
    public async Task<SalesPlan?> PlanSalesAsync(string company, PhoneEntry entry, CancellationToken ct)
    {
        if (entry.IsMoney) return null;
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(30), ct)) return null;
        try { return await PlanSalesCoreAsync(company, entry, ct); }
        finally { _gate.Release(); }
    }

    /// <summary>The scan itself, for callers that already hold the gate: posting reads the same way the dialog
    /// does, so the two can never disagree about what the machine would number next.</summary>
    private async Task<List<SalesType>> SalesTypesCoreAsync(string company, CancellationToken ct)
    {
        XDocument typeDoc = await _tally.PostAsync(TallyRequests.VoucherTypes(company), "voucher types", ct);
        Dictionary<string, string> parents = TallyReader.VoucherTypeParents(typeDoc);
        var names = parents.Keys.Where(name =>
        {
            // Does the type chain reach Sales? A depth cap stops a loop in the company's own data from hanging the
            // scan; no company nests this deep.
            for (int depth = 0; depth < 10; depth++)
            {
                // Sales itself, and any type whose parents lead up to Sales, counts as sales-side.
                if (name.Equals("Sales", StringComparison.OrdinalIgnoreCase)) return true;
                // A type missing from the map, or its own parent, ends the walk as not sales-side.
                if (!parents.TryGetValue(name, out string? parent) || parent.Equals(name, StringComparison.OrdinalIgnoreCase)) return false;
                name = parent;
            }
            return false;
        }).ToList();
        // Sales is always offered, even when the type list came back without it.
        if (!names.Contains("Sales", StringComparer.OrdinalIgnoreCase)) names.Add("Sales");      // every company has it

        // One read of recent numbering covers every type at once.
        DateOnly from = DateOnly.FromDateTime(DateTime.Today).AddDays(-NumberingDays);
        XDocument numbersDoc = await _tally.PostAsync(TallyRequests.SalesNumbering(company, from), "sales numbers", ct);
        var seen = numbersDoc.Descendants("VOUCHER")
            .Select(v => new
            {
                Type = TallyValue.Text(v, "VOUCHERTYPENAME"),
                Number = TallyValue.Text(v, "VOUCHERNUMBER"),
                Id = (long)TallyValue.Num(v, "MASTERID"),
                Gst = new CompanyGst(TallyValue.Text(v, "GSTREGISTRATION"), TallyValue.Text(v, "CMPGSTIN"), TallyValue.Text(v, "CMPGSTSTATE"), TallyValue.Text(v, "CMPGSTREGISTRATIONTYPE")),
            })
            .Where(v => v.Type.Length > 0 && v.Number.Length > 0).ToList();

        // This is the GST registration used by the most recent sales vouchers. Ties go to
        // whichever the grouping met first, and it is null when none carries a registration.
        CompanyGst? usual = seen.Select(v => v.Gst).Where(g => g.Registration.Length > 0)
            .GroupBy(g => g).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

        return names.Select(name =>
        {
            // Several registrations can use the type: prefer the latest GST-bearing use of this type, then fall back
            // to the registration the company uses most.
            var uses = seen.Where(v => v.Type.Equals(name, StringComparison.OrdinalIgnoreCase)).OrderByDescending(v => v.Id).ToList();
            var newest = uses.FirstOrDefault();
            CompanyGst? gst = uses.Select(v => v.Gst).FirstOrDefault(g => g.Registration.Length > 0) ?? usual;
            // The next number comes from the newest number and the one before it. With no use in
            // the window, both the next and the last number are empty.
            return new SalesType(name, newest is null ? string.Empty : SalesNumbers.Next(newest.Number, uses.Skip(1).FirstOrDefault()?.Number), newest?.Number ?? string.Empty, gst);
        }).OrderByDescending(t => seen.Count(v => v.Type.Equals(t.Name, StringComparison.OrdinalIgnoreCase)))
          .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task<SalesPlan?> PlanSalesCoreAsync(string company, PhoneEntry entry, CancellationToken ct)
    {
        List<SalesType> types = await SalesTypesCoreAsync(company, ct);
        // An entry with no voucher type of its own is planned as Sales. If the wanted type is not
        // listed, Sales is tried, then the first type.
        string wanted = entry.VoucherType.Length > 0 ? entry.VoucherType : "Sales";
        SalesType? type = types.FirstOrDefault(t => t.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase))
            ?? types.FirstOrDefault(t => t.Name.Equals("Sales", StringComparison.OrdinalIgnoreCase))
            ?? types.FirstOrDefault();

        PartyDetails? party = null;
        // A null request leaves the party details null, and the plan still carries the type and
        // number.
        if (TallyRequests.PartyLedger(company, entry.Party) is { } request)
        {
            XElement? ledger = (await _tally.PostAsync(request, "party ledger", ct)).Descendants("LEDGER").FirstOrDefault(e => e.HasElements);
            if (ledger is not null)
            {
                // The buyer's GSTIN is read from the ledger under either of two element names.
                party = new PartyDetails(
                    TallyValue.Text(ledger, "MAILINGNAME"),
                    ledger.Elements("ADDRESS.LIST").SelectMany(a => a.Elements("ADDRESS")).Select(a => a.Value.Trim()).Where(a => a.Length > 0).ToList(),
                    TallyValue.Text(ledger, "LEDSTATENAME", "STATENAME"),
                    TallyValue.Text(ledger, "PARTYGSTIN", "GSTIN"),
                    TallyValue.Text(ledger, "GSTREGISTRATIONTYPE"),
                    TallyValue.Text(ledger, "COUNTRYOFRESIDENCE", "COUNTRYNAME"),
                    TallyValue.Text(ledger, "PINCODE"),
                    TallyValue.Bool(ledger, "ISBILLWISEON"));
            }
        }
        // With no types read at all, the plan keeps the wanted name, an empty number and no GST.
        return new SalesPlan(type?.Name ?? wanted, type?.NextNumber ?? string.Empty, type?.Gst, party);
    }

    // Whether this machine's last read of the company (or check that it was unchanged) is older than maxAge.
    private bool IsStale(string company, TimeSpan maxAge) =>
        !_lastRead.TryGetValue(company, out DateTime last) || DateTime.UtcNow - last >= maxAge;

    /// <summary>Read one company out of Tally and assemble its snapshot and the closing baselines for next diffing.</summary>
    private async Task<(CompanySnapshot Snapshot, Baselines Baselines)> ReadCompanyAsync(string company, IProgress<SyncProgress>? progress, CancellationToken ct)
    {
        // Without a full snapshot in the store, the stored AlterID is ignored and the company is
        // read in full. A delta always builds on a full read.
        long since = _store.HasFullSnapshot(company) ? _config.LastAlterId.GetValueOrDefault(company) : 0;

        // A company last kept under older master rules is read in full once.
        if (since > 0 && _config.MasterRules.GetValueOrDefault(company) < MasterRulesGeneration)
        {
            progress?.Report(new SyncProgress($"{company}: reading the books in full once (the stock report needs which way each line moved)"));
            since = 0;
        }
        // IsFull is fixed here, after both reasons for a full read have been applied.
        var snapshot = new CompanySnapshot { Company = company, IsFull = since == 0 };

        // Voucher types first: each voucher is classified by the chain of types it belongs to.
        XDocument typeDoc = await _tally.PostAsync(TallyRequests.VoucherTypes(company), "voucher types", ct);
        Dictionary<string, string> typeParents = TallyReader.VoucherTypeParents(typeDoc);

        // The letterhead. A failed read costs only the letterhead of this pass.
        try
        {
            CompanyDetails details = TallyReader.CompanyDetails(await _tally.PostAsync(TallyRequests.CompanyDetails(company), "company details", ct));
            snapshot.Address = details.Address;
            snapshot.Pincode = details.Pincode;
            snapshot.State = details.State;
            snapshot.Gstin = details.Gstin;
            snapshot.Email = details.Email;
            snapshot.Phone = details.Phone;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            progress?.Report(new SyncProgress($"{company}: letterhead not read ({ex.Message})"));
        }
        // This is compared against the letterhead last accepted by the store, not the last one
        // read. A letterhead whose snapshot was not stored stays marked as changed.
        snapshot.LetterheadChanged = snapshot.Letterhead != _config.LetterheadSent.GetValueOrDefault(company);

        progress?.Report(new SyncProgress($"{company}: masters…"));
        List<GroupRow> groupsRead = TallyReader.Groups(
            await _tally.PostAsync(TallyRequests.Groups(company), "groups", ct), _config.FlipLedgerSign);
        // The group parents from the last pass help ResolvePrimaryGroups place groups this read
        // alone cannot place.
        Dictionary<string, string> knownGroups = _config.GroupParents.GetValueOrDefault(company) ?? new Dictionary<string, string>();
        TallyReader.ResolvePrimaryGroups(groupsRead, knownGroups);
        // These are saved as read on this pass, and replace the previous set whole.
        _config.GroupParents[company] = groupsRead.ToDictionary(g => g.Name, g => g.Parent, StringComparer.OrdinalIgnoreCase);
        snapshot.Groups = groupsRead;
        Dictionary<string, string> primaryOf = groupsRead.ToDictionary(g => g.Name, g => g.PrimaryGroup, StringComparer.OrdinalIgnoreCase);

        XDocument ledgerDoc = await _tally.PostAsync(TallyRequests.Ledgers(company, since), "ledgers", ct);
        snapshot.Ledgers = TallyReader.Ledgers(ledgerDoc, primaryOf, _config.FlipLedgerSign);

        // On a delta pass every ledger's closing is read, and only the ones that moved since the last pass are sent.
        Dictionary<string, decimal> balancesRead;
        if (since > 0)
        {
            List<LedgerBalanceRow> all = TallyReader.LedgerBalances(
                await _tally.PostAsync(TallyRequests.LedgerBalances(company), "ledger balances", ct), _config.FlipLedgerSign);
            var sent = _config.LastClosing.GetValueOrDefault(company) ?? new Dictionary<string, decimal>();
            HashSet<string> changedMasters = snapshot.Ledgers.Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            snapshot.LedgerBalances = all
                .Where(b => !changedMasters.Contains(b.Name))  // a changed master already carries its own ClosingBalance; keep one source per ledger
                .Where(b => !sent.TryGetValue(b.Name, out decimal was) || was != b.Closing)   // anything Tally itself moved, even a month back
                .ToList();
            progress?.Report(new SyncProgress($"{company}: {snapshot.LedgerBalances.Count:N0} of {all.Count:N0} balances moved"));
            // The baseline is built from every ledger read, not only the ones sent, so the next
            // diff covers all ledgers.
            balancesRead = ClosingMap(all);
        }
        else
        {
            // A full read carries each ledger's closing inline, so the baseline costs no request at all.
            balancesRead = ClosingMap(snapshot.Ledgers.Select(l => new LedgerBalanceRow(l.Name, l.ClosingBalance)));
        }

        // Stock groups, so items without their own GST rate or HSN code can take them from their group.
        XDocument stockGroupDoc = await _tally.PostAsync(TallyRequests.StockGroups(company), "stock groups", ct);
        List<StockGroupRow> stockGroups = TallyReader.StockGroups(stockGroupDoc);

        XDocument stockDoc = await _tally.PostAsync(TallyRequests.StockItems(company, since), "stock items", ct);
        snapshot.StockItems = InheritGstFromGroups(TallyReader.StockItems(stockDoc, _config.FlipStockSign), stockGroups, company, progress);

        // Same shape for stock: a full read carries the closings inline, and a delta pass sends only the closings
        // that differ from the last pass.
        Dictionary<string, string> stockRead;
        if (since > 0)
        {
            List<StockBalanceRow> all = TallyReader.StockBalances(
                await _tally.PostAsync(TallyRequests.StockBalances(company), "stock closings", ct), _config.FlipStockSign);
            var sent = _config.LastStockClosing.GetValueOrDefault(company) ?? new Dictionary<string, string>();
            HashSet<string> changedItems = snapshot.StockItems.Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            snapshot.StockBalances = all.Where(b => !changedItems.Contains(b.Name))
                .Where(b => !sent.TryGetValue(b.Name, out string? was) || was != StockSignature(b))
                .ToList();
            progress?.Report(new SyncProgress($"{company}: {snapshot.StockBalances.Count:N0} of {all.Count:N0} stock closings moved"));
            stockRead = StockMap(all);
        }
        else
        {
            stockRead = StockMap(snapshot.StockItems.Select(i => new StockBalanceRow(i.Name, i.ClosingQty, i.ClosingRate, i.ClosingValue)));
        }

        // Bills are read in full on every pass.
        XDocument billDoc = await _tally.PostAsync(TallyRequests.Bills(company), "bills", ct);
        snapshot.Bills = TallyReader.Bills(billDoc, _config.FlipBillSign);

        (DateOnly from, DateOnly to) = VoucherWindow(company, since);
        snapshot.VouchersFrom = from;
        snapshot.VouchersTo = to;
        progress?.Report(new SyncProgress($"{company}: vouchers {from:dd MMM yyyy} to {to:dd MMM yyyy}…"));
        XDocument voucherDoc = await _tally.PostAsync(TallyRequests.Vouchers(company, from, to), "vouchers", ct);
        snapshot.Vouchers = TallyReader.Vouchers(voucherDoc, typeParents);

        // A company whose details carry no GSTIN takes it from its vouchers, and remembers it for passes whose
        // vouchers do not carry it.
        if (snapshot.Gstin.Length == 0)
        {
            string fromVouchers = TallyReader.CompanyGstinFromVouchers(voucherDoc);
            // A GSTIN found on vouchers replaces the remembered one. An empty result keeps the old
            // one.
            if (fromVouchers.Length > 0) _config.CompanyGstin[company] = fromVouchers;
            snapshot.Gstin = _config.CompanyGstin.GetValueOrDefault(company) ?? string.Empty;
            // The letterhead comparison is redone because the GSTIN is part of it and may have
            // just been filled in.
            snapshot.LetterheadChanged = snapshot.Letterhead != _config.LetterheadSent.GetValueOrDefault(company);
        }

        // The floor is the AlterID the delta started from. For example, a delta from 500 that read
        // nothing keeps 500, and one that read AlterIDs 512 and 530 gives 530.
        snapshot.MaxAlterId = MaxAlterId(snapshot, since);
        var baselines = new Baselines(Ledgers: balancesRead, Stock: stockRead);
        return (snapshot, baselines);
    }

    /// <summary>
    /// The date range of vouchers a read asks Tally about. A full read covers from the configured history start,
    /// or else from the start of the current financial year (1 April), to today; a delta pass covers the configured
    /// number of days back, at least one.
    /// </summary>
    private (DateOnly From, DateOnly To) VoucherWindow(string company, long since)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        if (since == 0)
        {
            // The financial year starts on 1 April. A read in January, February or March starts
            // from 1 April of the previous year; from April on, from 1 April of this year.
            return (_config.HistoryFrom ?? new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1), today);
        }
        // A VoucherWindowDays of zero or less still reads one day back, so a delta pass covers at
        // least yesterday and today.
        return (today.AddDays(-Math.Max(1, _config.VoucherWindowDays)), today);
    }

    /// <summary>Fill a stock item's missing GST rate and HSN code from its stock group.</summary>
    /// <remarks>
    /// Items inherit over their parent stock groups, walking up (at most twenty levels) until a level defines them.
    /// </remarks>
    private static List<StockRow> InheritGstFromGroups(List<StockRow> items, List<StockGroupRow> groups, string company, IProgress<SyncProgress>? progress)
    {
        // With nothing to fill, or no groups to fill from, the same list is returned untouched.
        if (items.Count == 0 || groups.Count == 0) return items;

        var byName = new Dictionary<string, StockGroupRow>(StringComparer.OrdinalIgnoreCase);
        foreach (StockGroupRow group in groups) byName[group.Name] = group;

        (decimal Rate, string Hsn) Inherit(string name)
        {
            decimal rate = 0;
            string hsn = string.Empty;
            // The depth cap of 20 ends the walk even if a group's parents lead back to itself.
            for (int depth = 0; depth < 20 && name.Length > 0; depth++)
            {
                if (!byName.TryGetValue(name, out StockGroupRow? group)) break;     // not in Tally this read: leave blank
                // The nearest group that sets each value wins. The rate and the HSN code may come
                // from different levels.
                if (rate == 0 && group.GstRate > 0) rate = group.GstRate;
                if (hsn.Length == 0 && group.HsnCode.Length > 0) hsn = group.HsnCode;
                if (rate > 0 && hsn.Length > 0) break;
                name = group.Parent;
            }
            return (rate, hsn);
        }

        var filled = 0;
        for (int i = 0; i < items.Count; i++)
        {
            StockRow item = items[i];
            // An item is skipped only when it already has both values. Items missing either one
            // are filled.
            if (item.GstRate > 0 && item.HsnCode.Length > 0) continue;
            if (item.Parent.Length == 0) continue;
            (decimal rate, string hsn) = Inherit(item.Parent);
            if (rate == 0 && hsn.Length == 0) continue;
            // The with expression only fills blanks. An item's own non-zero rate or non-empty code
            // is never replaced.
            items[i] = item with
            {
                GstRate = item.GstRate > 0 ? item.GstRate : rate,
                HsnCode = item.HsnCode.Length > 0 ? item.HsnCode : hsn,
            };
            // The count is of items that took their rate from a group. Items that took only an HSN
            // code are not counted.
            if (item.GstRate == 0 && rate > 0) filled++;
        }
        if (filled > 0) progress?.Report(new SyncProgress($"{company}: {filled:N0} item{(filled == 1 ? "" : "s")} took the GST rate from their stock group"));
        return items;
    }

    /// <summary>
    /// The highest AlterID among the groups, ledgers and stock items read, never below the floor.
    /// </summary>
    private static long MaxAlterId(CompanySnapshot s, long floor)
    {
        long max = floor;
        foreach (GroupRow g in s.Groups) max = Math.Max(max, g.AlterId);
        foreach (LedgerRow l in s.Ledgers) max = Math.Max(max, l.AlterId);
        foreach (StockRow i in s.StockItems) max = Math.Max(max, i.AlterId);
        return max;
    }

    internal static Dictionary<string, decimal> ClosingMap(IEnumerable<LedgerBalanceRow> rows)
    {
        var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // If a name appears twice under different case, the later row's closing wins.
        foreach (LedgerBalanceRow r in rows) map[r.Name] = r.Closing;
        return map;
    }

    /// <summary>
    /// The signature records quantity and rate to 4 places and value to 2. For example, 12.5 units
    /// at 40 worth 500 give "12.5|40|500", and a value change of 0.001 does not count as moved.
    /// </summary>
    internal static string StockSignature(StockBalanceRow r) =>
        $"{r.ClosingQty:0.####}|{r.ClosingRate:0.####}|{r.ClosingValue:0.##}";

    internal static Dictionary<string, string> StockMap(IEnumerable<StockBalanceRow> rows)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // If a name appears twice, the later row's signature wins, as in ClosingMap.
        foreach (StockBalanceRow r in rows) map[r.Name] = StockSignature(r);
        return map;
    }

    public sealed record WatchResult(string Company, string Message, int Rows);

    public sealed record PostResult(bool Ok, string VoucherNumber, string Error);

    private sealed record Baselines(Dictionary<string, decimal> Ledgers, Dictionary<string, string> Stock);
}
