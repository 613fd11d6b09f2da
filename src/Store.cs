using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TallyConnector.Relay;
using TallyConnector.Tally;
using static TallyConnector.Secrets;

namespace TallyConnector;

/// Shared-mode SQLite store: the office keeps the companies' data so phones
/// can pull it.
public sealed class Store
{
    // Retention.
    const int KeepRecent = 5, KeepDays = 14;
    const int MaxBytesPerPull = 4 * 1024 * 1024; // one pull's payload, before a further batch

    readonly string _connectionString;
    readonly object _changeLock = new();
    /// <summary>
    /// The current signal is replaced on every Bump. Waiters hold the one they captured, so each
    /// one fires only once.
    /// </summary>
    TaskCompletionSource<bool> _changed = NewSignal();
    long _version;

    // A fresh signal per change. RunContinuationsAsynchronously keeps the
    // waiters' continuations off the thread that signals.
    static TaskCompletionSource<bool> NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// How many mutations the store has seen — reported with /v1/companies.
    public long Version { get { lock (_changeLock) return _version; } }

    /// Wake everyone waiting on the store. Bump and swap happen under one
    /// lock; the signal (which runs its continuations) outside it.
    void Bump()
    {
        TaskCompletionSource<bool> gone;
        // The version bump and the swap to a fresh signal happen together, so a waiter that reads
        // the version and then the signal always sees a matching pair.
        lock (_changeLock) { _version++; gone = _changed; _changed = NewSignal(); }
        // This completes the signal that was current before the swap, outside the lock. Any waiter
        // that arrives after the swap gets the new, unsignalled one.
        gone.TrySetResult(true);
    }

    /// Resolve true when the version moves past `seen`, false when
    /// `timeout` runs out without a change.
    public async Task<bool> WaitForChangeAsync(long seen, TimeSpan timeout, CancellationToken ct)
    {
        Task signal;
        lock (_changeLock)
        {
            // The version check and the capture of the signal share one lock with Bump. A push
            // that lands between the two can't slip by unnoticed: either the version already
            // differs, or the captured signal is the one that push will complete.
            if (_version != seen) return true; // raced the push — don't park at all
            signal = _changed.Task;
        }
        // Hold for the lesser of the timeout and the caller's own token.
        using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var delay = Task.Delay(timeout, delayCts.Token);
        var winner = await Task.WhenAny(signal, delay);
        // Cancelling the delay frees its timer when the signal wins early. When the delay won,
        // cancelling is harmless.
        delayCts.Cancel();
        // If the caller's token fired, this throws even when a change also arrived, so a cancelled
        // caller never gets a true or false back.
        ct.ThrowIfCancellationRequested();
        return winner == signal;
    }

    public string Path { get; }

    // Shared mode's own schema: companies are primary
    // data here, devices are who may pull it, a snapshot's payload is one
    // push's rows, gzipped, and phone entries wait for the office.
    const string Schema = """
        CREATE TABLE IF NOT EXISTS companies (
          id          INTEGER PRIMARY KEY AUTOINCREMENT,
          name        TEXT    NOT NULL UNIQUE,
          seq         INTEGER NOT NULL DEFAULT 0,
          created_at  TEXT    NOT NULL DEFAULT (datetime('now'))
        );

        CREATE TABLE IF NOT EXISTS devices (
          id            INTEGER PRIMARY KEY AUTOINCREMENT,
          token_prefix  TEXT    NOT NULL UNIQUE,
          token_sha256  TEXT    NOT NULL,
          name          TEXT    NOT NULL,
          created_at    TEXT    NOT NULL DEFAULT (datetime('now')),
          last_seen_at  TEXT
        );

        CREATE TABLE IF NOT EXISTS snapshots (
          id          INTEGER PRIMARY KEY AUTOINCREMENT,
          company_id  INTEGER NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
          seq         INTEGER NOT NULL,
          is_full     INTEGER NOT NULL DEFAULT 0,
          payload     BLOB    NOT NULL,
          bytes       INTEGER NOT NULL,
          rows        INTEGER NOT NULL,
          pushed_at   TEXT    NOT NULL DEFAULT (datetime('now')),
          UNIQUE(company_id, seq)
        );

        CREATE INDEX IF NOT EXISTS idx_snapshots_pull ON snapshots(company_id, seq);

        CREATE TABLE IF NOT EXISTS device_progress (
          device_id   INTEGER NOT NULL REFERENCES devices(id) ON DELETE CASCADE,
          company_id  INTEGER NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
          seq         INTEGER NOT NULL DEFAULT 0,
          updated_at  TEXT    NOT NULL DEFAULT (datetime('now')),
          PRIMARY KEY (device_id, company_id)
        );

        -- Entries made on a phone (4 Nov 2026): kept here until the office
        -- accepts one into Tally or rejects it; the phone reads the outcome back.
        CREATE TABLE IF NOT EXISTS phone_entries (
          id             TEXT    PRIMARY KEY,
          device_id      INTEGER NOT NULL REFERENCES devices(id) ON DELETE CASCADE,
          company_id     INTEGER NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
          kind           TEXT    NOT NULL,
          entry_date     TEXT    NOT NULL,
          party          TEXT    NOT NULL DEFAULT '',
          amount         REAL    NOT NULL DEFAULT 0,
          ref            TEXT    NOT NULL DEFAULT '',
          payload        TEXT    NOT NULL,
          status         TEXT    NOT NULL DEFAULT 'pending',
          voucher_number TEXT    NOT NULL DEFAULT '',
          reason         TEXT    NOT NULL DEFAULT '',
          received_at    TEXT    NOT NULL DEFAULT (datetime('now')),
          decided_at     TEXT
        );

        CREATE INDEX IF NOT EXISTS idx_phone_entries_status ON phone_entries(status, received_at);
        """;

    public Store(string path)
    {
        Path = path;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            DefaultTimeout = 5, // busy_timeout, seconds — one fat pull holds the write lock
        }.ToString();

        using var c = Open();
        // WAL mode is stored in the database file, so setting it once here applies to every later
        // connection. It lets readers pull while a push writes.
        Exec(c, "PRAGMA journal_mode = WAL");
        Exec(c, Schema);
    }

    // -- Phone entries ----------------------------------------------------
    // Entries made on a phone. The office pulls pending ones out of SQLite
    // and posts them into Tally; the phone reads the outcome back.

    /// Store entries a phone pushed. `id` is the phone's own guid; one already
    /// here is skipped, and the count of new ones is returned.
    public int UpsertPhoneEntries(long deviceId, long companyId,
        IEnumerable<(string Id, string Kind, string Date, string Party, decimal Amount, string Ref, string Payload)> entries)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        var added = 0;
        // INSERT OR IGNORE affects 0 rows for an id already present, including a repeat within the
        // same batch. So only new entries add to the count.
        foreach (var e in entries)
            added += Exec(c,
                """
                INSERT OR IGNORE INTO phone_entries (id, device_id, company_id, kind, entry_date, party, amount, ref, payload)
                VALUES ($id, $device, $company, $kind, $date, $party, $amount, $ref, $payload)
                """,
                ("$id", e.Id), ("$device", deviceId), ("$company", companyId), ("$kind", e.Kind),
                ("$date", e.Date), ("$party", e.Party), ("$amount", (double)e.Amount), ("$ref", e.Ref),
                ("$payload", e.Payload));
        tx.Commit();
        // A push made up only of repeats leaves the version alone and wakes nobody.
        if (added > 0) Bump();
        return added;
    }

    public List<PhoneEntryRow> PhoneEntries(string? status = null, long? deviceId = null, long? companyId = null)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT e.id, e.device_id, d.name, e.company_id, co.name, e.kind, e.entry_date, e.party, e.amount, e.ref, e.payload,
                   e.status, e.voucher_number, e.reason, e.received_at, e.decided_at
              FROM phone_entries e
              JOIN devices d ON d.id = e.device_id
              JOIN companies co ON co.id = e.company_id
             WHERE ($status IS NULL OR e.status = $status)
               AND ($device IS NULL OR e.device_id = $device)
               AND ($company IS NULL OR e.company_id = $company)
             ORDER BY e.received_at, e.id
            """;
        // A null filter binds NULL, which makes its "IS NULL OR" clause true and leaves that
        // column unfiltered.
        cmd.Parameters.AddWithValue("$status", (object?)status ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$device", (object?)deviceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$company", (object?)companyId ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var rows = new List<PhoneEntryRow>();
        while (r.Read())
            rows.Add(new PhoneEntryRow(
                r.GetString(0), r.GetInt64(1), r.GetString(2), r.GetInt64(3), r.GetString(4),
                r.GetString(5), r.GetString(6), r.GetString(7), (decimal)r.GetDouble(8), r.GetString(9), r.GetString(10),
                r.GetString(11), r.GetString(12), r.GetString(13), r.GetString(14), r.IsDBNull(15) ? null : r.GetString(15)));
        return rows;
    }

    /// <summary>
    /// This loads every entry through PhoneEntries and then searches in memory. It returns null for
    /// an unknown id.
    /// </summary>
    public PhoneEntryRow? PhoneEntry(string id) =>
        PhoneEntries().FirstOrDefault(e => e.Id == id);

    public void DecidePhoneEntry(string id, bool posted, string voucherNumber, string reason)
    {
        using var c = Open();
        Exec(c,
            "UPDATE phone_entries SET status = $status, voucher_number = $number, reason = $reason, decided_at = datetime('now') WHERE id = $id",
            ("$status", posted ? "posted" : "rejected"), ("$number", voucherNumber), ("$reason", reason), ("$id", id));
        Bump();
    }

    public long PendingPhoneEntries()
    {
        using var c = Open();
        return Scalar<long>(c, "SELECT COUNT(*) FROM phone_entries WHERE status = 'pending'");
    }

    // -- Ingestion -------------------------------------------------------

    /// The result of pushing one snapshot: nothing to do, or stored.
    public sealed record AcceptResult(bool Stored, long Seq, int Rows, double Kb, int Pruned);

    /// Store a snapshot Tally just read. A push that changes nothing per
    /// Tally's own count is dropped here rather than written.
    public AcceptResult Accept(CompanySnapshot snapshot)
    {
        var rows = snapshot.TotalRows;
        // An incremental push with no rows and no letterhead change still returns, but stores
        // nothing, takes no seq and wakes no one.
        if (rows == 0 && !snapshot.IsFull && !snapshot.LetterheadChanged)
            return new AcceptResult(false, 0, 0, 0, 0);

        var payload = Gzip(JsonSerializer.SerializeToUtf8Bytes(snapshot, Relay.Json.Snapshot));

        long companyId, seq;
        using (var c = Open())
        using (var tx = c.BeginTransaction())
        {
            companyId = EnsureCompany(c, snapshot.Company);
            // The company row's seq is the last seq handed out. For example, a stored seq of 7
            // gives this snapshot 8. Reading it and updating it in one transaction keeps the seq
            // sequence gapless per company.
            seq = Scalar<long>(c, "SELECT seq FROM companies WHERE id = $id", ("$id", companyId)) + 1;

            Exec(c,
                """
                INSERT INTO snapshots (company_id, seq, is_full, payload, bytes, rows)
                VALUES ($company, $seq, $full, $payload, $bytes, $rows)
                """,
                ("$company", companyId), ("$seq", seq), ("$full", snapshot.IsFull ? 1 : 0),
                ("$payload", payload), ("$bytes", payload.Length), ("$rows", rows));

            Exec(c, "UPDATE companies SET seq = $seq WHERE id = $id", ("$seq", seq), ("$id", companyId));
            tx.Commit();
        }

        // Waiters wake only once the connection is closed and the push committed.
        Bump();

        var pruned = 0;
        // The snapshot is already committed and waiters are woken, so a failed prune only logs.
        // The push still reports as stored, with zero pruned.
        try { pruned = Prune(companyId); }
        catch (SqliteException ex) { App.Log($"store: prune failed for {snapshot.Company}: {ex.Message}"); }

        // For example, 1536 bytes / 102.4 = 15, and 15 / 10 = 1.5 KB.
        var kb = Math.Round(payload.Length / 102.4) / 10; // KB, one decimal
        return new AcceptResult(true, seq, rows, kb, pruned);
    }

    // -- Retention -------------------------------------------------------
    // Drop a company's oldest snapshots, but never one a
    // known device still hasn't pulled past, never the recent ones, and
    // never one younger than the retention age. Original data lives in
    // Tally, so pruning only trades away coverage of gaps — and a pull
    // that tries to bridge a pruned gap just resets.

    public int Prune(long companyId)
    {
        using var c = Open();
        var pulled = Scalar<long>(c,
            "SELECT COUNT(*) FROM device_progress WHERE company_id = $id", ("$id", companyId));
        // This is the lowest seq any device has acked for this company. With no progress rows it
        // is 0, which makes the cutoff 0 and prunes nothing.
        var mustKeepFrom = pulled > 0
            ? Scalar<long>(c, "SELECT MIN(seq) FROM device_progress WHERE company_id = $id", ("$id", companyId))
            : 0;

        // This is the seq just below the KeepRecent newest ones. For example, with seqs 1..10 it
        // is 5, which keeps 6..10. With KeepRecent or fewer snapshots there is no row and nothing
        // is pruned.
        var recentCutoff = ScalarOrNull<long>(c,
            "SELECT seq FROM snapshots WHERE company_id = $id ORDER BY seq DESC LIMIT 1 OFFSET $keep",
            ("$id", companyId), ("$keep", KeepRecent));
        if (recentCutoff is not { } recent) return 0;

        // The cutoff is the lower of the slowest device and the recent window. For example, a
        // device at 3 with recent 5 makes the cutoff 3. A device's own acked seq may go, since it
        // has already pulled that one.
        var cutoff = Math.Min(mustKeepFrom, recent);
        if (cutoff <= 0) return 0;

        // pushed_at is SQLite's datetime() text, which sorts by time when compared as a string. A
        // snapshot under the cutoff survives until it is KeepDays old.
        return Exec(c,
            "DELETE FROM snapshots WHERE company_id = $id AND seq <= $cutoff AND pushed_at < datetime('now', $days)",
            ("$id", companyId), ("$cutoff", cutoff), ("$days", $"-{KeepDays} days"));
    }

    // -- Devices ---------------------------------------------------------

    public (long Id, string Secret) CreateDevice(string name)
    {
        var secret = NewSecret();
        using var c = Open();
        using var tx = c.BeginTransaction();
        Exec(c,
            "INSERT INTO devices (token_prefix, token_sha256, name, last_seen_at) VALUES ($prefix, $hash, $name, datetime('now'))",
            ("$prefix", PrefixOf(secret)), ("$hash", Sha256Hex(secret)), ("$name", name));
        // last_insert_rowid is per connection, so it reads this transaction's device insert.
        var id = Scalar<long>(c, "SELECT last_insert_rowid()");
        // A fresh device pulls from the start of each company.
        Exec(c,
            "INSERT OR IGNORE INTO device_progress (device_id, company_id, seq) SELECT $device, id, 0 FROM companies",
            ("$device", id));
        tx.Commit();
        return (id, secret);
    }

    /// Resolve a presented secret to its device, checking the full hash —
    /// the prefix only narrows the lookup.
    public DeviceRow? FindDevice(string secret)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, token_sha256, name, created_at, last_seen_at FROM devices WHERE token_prefix = $prefix";
        cmd.Parameters.AddWithValue("$prefix", PrefixOf(secret));
        using var r = cmd.ExecuteReader();
        // token_prefix is UNIQUE, so at most one row can match.
        if (!r.Read()) return null;
        var hash = r.GetString(1);
        // The prefix only narrows the lookup; the full SHA-256 of the secret must also match
        // before a device is returned.
        if (!SameHash(hash, Sha256Hex(secret))) return null; // prefix collision, not a real match
        return new DeviceRow(r.GetInt64(0), r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4));
    }

    public void TouchDevice(long id)
    {
        using var c = Open();
        Exec(c, "UPDATE devices SET last_seen_at = datetime('now') WHERE id = $id", ("$id", id));
    }

    public List<DeviceRow> Devices()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, name, created_at, last_seen_at FROM devices ORDER BY id";
        using var r = cmd.ExecuteReader();
        var rows = new List<DeviceRow>();
        while (r.Read())
            rows.Add(new DeviceRow(r.GetInt64(0), r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3)));
        return rows;
    }

    // -- Companies -------------------------------------------------------

    public long EnsureCompany(string name)
    {
        using var c = Open();
        return EnsureCompany(c, name);
    }

    static long EnsureCompany(SqliteConnection c, string name)
    {
        // The insert is skipped for an existing name, so the select that follows returns the id
        // whether the row is new or old.
        Exec(c, "INSERT OR IGNORE INTO companies (name) VALUES ($name)", ("$name", name));
        return Scalar<long>(c, "SELECT id FROM companies WHERE name = $name", ("$name", name));
    }

    /// Every stored company, by name.
    public List<CompanyRow> Companies()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, name, seq FROM companies ORDER BY name";
        using var r = cmd.ExecuteReader();
        var rows = new List<CompanyRow>();
        while (r.Read())
            rows.Add(new CompanyRow(r.GetInt64(0), r.GetString(1), r.GetInt64(2)));
        return rows;
    }

    public CompanyRow? Company(long id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, name, seq FROM companies WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new CompanyRow(r.GetInt64(0), r.GetString(1), r.GetInt64(2)) : null;
    }

    public bool HasFullSnapshot(string companyName)
    {
        using var c = Open();
        var max = ScalarOrNull<long>(c,
            """
            SELECT MAX(s.seq) FROM snapshots s
              JOIN companies co ON co.id = s.company_id
             WHERE co.name = $name AND s.is_full = 1
            """, ("$name", companyName));
        // This is false when the company is unknown or has no kept full snapshot, because MAX over
        // no rows is NULL.
        return max is > 0;
    }

    /// /v1/companies: the visible list, one device's pull position each.
    public List<CompanyProgress> CompaniesFor(long deviceId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            """
            SELECT c.id, c.name, c.seq, COALESCE(p.seq, 0)
              FROM companies c
              LEFT JOIN device_progress p ON p.company_id = c.id AND p.device_id = $device
             ORDER BY c.name
            """;
        cmd.Parameters.AddWithValue("$device", deviceId);
        using var r = cmd.ExecuteReader();
        var rows = new List<CompanyProgress>();
        while (r.Read())
            rows.Add(new CompanyProgress(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3)));
        return rows;
    }

    public sealed record CompanyRow(long Id, string Name, long Seq);
    public sealed record CompanyProgress(long Id, string Name, long ServerSeq, long DeviceSeq);
    public sealed record DeviceRow(long Id, string Name, string CreatedAt, string? LastSeenAt);
    public sealed record CompanySummary(long Id, string Name, long Seq, int Snapshots, string? LastPushedAt);

    /// One phone entry and its current state. `payload` is the entry+detail
    /// JSON the phone pushed; `status` is pending, posted or rejected.
    public sealed record PhoneEntryRow(
        string Id, long DeviceId, string DeviceName, long CompanyId, string CompanyName,
        string Kind, string Date, string Party, decimal Amount, string Ref, string Payload,
        string Status, string VoucherNumber, string Reason, string ReceivedAt, string? DecidedAt);

    // -- Queries (admin tools) -------------------------------------------

    public List<CompanySummary> Summary()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            """
            SELECT c.id, c.name, c.seq, COUNT(s.id), MAX(s.pushed_at)
              FROM companies c
              LEFT JOIN snapshots s ON s.company_id = c.id
             GROUP BY c.id
             ORDER BY c.name
            """;
        using var r = cmd.ExecuteReader();
        var rows = new List<CompanySummary>();
        while (r.Read())
            rows.Add(new CompanySummary(r.GetInt64(0), r.GetString(1), r.GetInt64(2),
                r.GetInt32(3), r.IsDBNull(4) ? null : r.GetString(4)));
        return rows;
    }

    // -- Pull ------------------------------------------------------------

    public sealed record PullSnapshot(long Seq, bool IsFull, string PushedAt, string Json);

    public sealed record PullResult(
        string CompanyName, long ServerSeq, bool ResetFirst, bool ResyncRequired,
        List<PullSnapshot> Snapshots, bool HasMore);

    /// Snapshots for one company after `since`, one pull's worth. A `since`
    /// behind what retention has kept restarts from the newest full snapshot
    /// (ResetFirst); with no full snapshot to restart from, the answer is
    /// ResyncRequired instead.
    public PullResult? Pull(long companyId, long since)
    {
        using var c = Open();
        var company = Company(companyId);
        if (company is null) return null;

        var oldestKept = ScalarOrNull<long>(c,
            "SELECT MIN(seq) FROM snapshots WHERE company_id = $id", ("$id", companyId));

        // A first pull needs a full snapshot among the kept ones to start
        // from; without one the device must resync.
        if (since == 0 && oldestKept is not null)
        {
            var fullInWindow = ScalarOrNull<long>(c,
                "SELECT MAX(seq) FROM snapshots WHERE company_id = $id AND is_full = 1",
                ("$id", companyId));
            if (fullInWindow is not > 0) // 0 = no full ever, NULL = none kept
                return new PullResult(company.Name, company.Seq, false, true, [], false);
        }

        // A `since` older than the oldest kept snapshot has missed pruned
        // pushes, so the pull re-ships from the newest full snapshot.
        var resetFirst = false;
        // The pull is contiguous only if the next seq the device needs is still kept. For example,
        // since 4 with oldest 5 is fine, but since 4 with oldest 6 has lost seq 5.
        if (oldestKept is { } oldest && since + 1 < oldest)
        {
            var full = ScalarOrNull<long>(c,
                "SELECT MAX(seq) FROM snapshots WHERE company_id = $id AND is_full = 1",
                ("$id", companyId));
            if (full is > 0)
            {
                // Starting one below the full snapshot makes the query return the full snapshot
                // itself first, then everything after it.
                since = full.Value - 1;
                resetFirst = true;
            }
            else
                // Every full's been pruned, so there is no base to restart from.
                // Say so; the client reads this as its cue to dump and pull the lot.
                return new PullResult(company.Name, company.Seq, false, true, [], false);
        }

        using var cmd = c.CreateCommand();
        cmd.CommandText =
            """
            SELECT seq, is_full, payload, pushed_at
              FROM snapshots
             WHERE company_id = $id AND seq > $from
             ORDER BY seq
            """;
        cmd.Parameters.AddWithValue("$id", companyId);
        cmd.Parameters.AddWithValue("$from", since);

        var snapshots = new List<PullSnapshot>();
        var total = 0;
        var hasMore = false;
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var json = Gunzip((byte[])r.GetValue(2));
                // Always at least one snapshot, so a single oversized push can
                // still come down — but never two that together would overrun.
                if (snapshots.Count > 0 && total + json.Length > MaxBytesPerPull) { hasMore = true; break; }
                snapshots.Add(new PullSnapshot(r.GetInt64(0), r.GetInt64(1) == 1, r.GetString(3), json));
                // The budget counts characters of the decompressed JSON, not the compressed blob
                // size.
                total += json.Length;
            }
            // The reader's using ends only after the result is built, so every row is read before
            // the connection closes.
            return new PullResult(company.Name, company.Seq, resetFirst, false, snapshots, hasMore);
        }
    }

    // -- Progress --------------------------------------------------------

    /// Returns false if the company id isn't known at all.
    public bool Ack(long deviceId, long companyId, long seq)
    {
        using var c = Open();
        if (ScalarOrNull<long>(c, "SELECT id FROM companies WHERE id = $id", ("$id", companyId)) is null)
            return false;
        Exec(c,
            """
            INSERT INTO device_progress (device_id, company_id, seq)
            VALUES ($device, $company, $seq)
            ON CONFLICT(device_id, company_id)
              DO UPDATE SET seq = MAX(seq, excluded.seq), updated_at = datetime('now')
            """,
            ("$device", deviceId), ("$company", companyId), ("$seq", seq));
        return true;
    }

    // -- Plumbing --------------------------------------------------------

    SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        // SQLite enables foreign keys per connection, so every connection turns them on. Without
        // this, the ON DELETE CASCADE rules in the schema do nothing.
        Exec(c, "PRAGMA foreign_keys = ON");
        return c;
    }

    static int Exec(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// NULL comes back as default, which is 0 for numbers. Callers here rely on that for COUNT and
    /// seq lookups.
    /// </summary>
    static T Scalar<T>(SqliteConnection c, string sql, params (string, object?)[] args) where T : struct =>
        ScalarOrNull<T>(c, sql, args) ?? default;

    static T? ScalarOrNull<T>(SqliteConnection c, string sql, params (string, object?)[] args) where T : struct
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value);
        var result = cmd.ExecuteScalar();
        // SQLite hands back integers as long, and Convert turns them into the requested T.
        return result is null or DBNull ? null : (T)Convert.ChangeType(result, typeof(T), CultureInfo.InvariantCulture);
    }

    static byte[] Gzip(byte[] bytes)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream alive after the GZipStream is disposed. Disposing
        // writes the gzip footer, and ToArray must run after that to get a complete stream.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(bytes);
        return ms.ToArray();
    }

    static string Gunzip(byte[] payload)
    {
        using var ms = new MemoryStream(payload);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var reader = new StreamReader(gz, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
