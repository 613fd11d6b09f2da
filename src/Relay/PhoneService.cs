/*
 * Handles the phone's HTTP requests and turns each one into a Reply, which holds a status and a
 * JSON body. HandleAsync sends each method and path to a handler. Every route except /pair first
 * goes through Authenticate, which turns the bearer token into a paired device row from Store.
 * Handlers read and write the shared Store and ask SyncEngine for fresh data, history, sales
 * voucher types and the licence. A phone must call /pair to get a token before any other call, and
 * it answers /pull with /ack so the store can record how far that device has applied.
 */
using System.Text;
using System.Text.Json;
using TallyConnector.Tally;

namespace TallyConnector.Relay;

/// <summary>
/// The phone protocol: pairing, the company and snapshot polls, the
/// acknowledgement of applied snapshots, entries sent from the phone, history
/// requests and the office PC's own licence.
/// </summary>
public sealed class PhoneService(Config config, Store store, SyncEngine engine)
{
    /// <summary>
    /// The cap on a long-poll wait, so a request with wait=90 waits at most 30 seconds.
    /// </summary>
    private const int MaxWaitSeconds = 30;

    private readonly Config config = config;
    private readonly Store store = store;
    private readonly SyncEngine engine = engine;

    public sealed record Reply(int Status, string Body);

    /// <summary>
    /// Error bodies always have the shape {"error": message}, serialized with the same options as
    /// Ok.
    /// </summary>
    private static Reply Error(int status, string message) =>
        new(status, JsonSerializer.Serialize(new { error = message }, Json.Reply));

    private static Reply Ok(object body) => new(200, JsonSerializer.Serialize(body, Json.Reply));

    public async Task<Reply> HandleAsync(
        string method, string path,
        IReadOnlyDictionary<string, string> query,
        JsonElement? body, string? token, CancellationToken ct)
    {
        try
        {
            // The method is upper-cased but the path must match exactly, so "get /pull" is routed
            // while "/Pull" falls through to 404; /pair is the only route that needs no token.
            return (method.ToUpperInvariant(), path) switch
            {
                ("POST", "/pair") => Pair(body),
                ("GET", "/companies") => await WithDeviceAsync(token, d => CompaniesAsync(d, query, ct)),
                ("GET", "/pull") => await WithDeviceAsync(token, d => PullAsync(d, query, ct)),
                ("POST", "/ack") => WithDevice(token, d => Ack(d, body)),
                ("GET", "/licence") => await WithDeviceAsync(token, _ => LicenceAsync(ct)),
                ("POST", "/history") => WithDevice(token, _ => History(body)),
                ("POST", "/entries") => WithDevice(token, d => ReceiveEntries(d, body)),
                ("GET", "/entries") => await WithDeviceAsync(token, d => EntryStatusesAsync(d, query, ct)),
                _ => Error(404, "No such endpoint on the DalbeLor relay.")
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a 500, so an aborted request ends
            // as aborted.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its full detail while the phone gets only a generic
            // 500 message.
            App.Log($"phone request {method} {path} failed: {ex}");
            return Error(500, "The office PC could not complete that. Try again shortly.");
        }
    }

    /// <summary>
    /// The handler runs only after the token resolves to a device; an unknown or malformed token
    /// gives 401 instead.
    /// </summary>
    private Reply WithDevice(string? token, Func<Store.DeviceRow, Reply> handle)
    {
        var device = Authenticate(token);
        return device is null ? Unpaired() : handle(device);
    }

    private async Task<Reply> WithDeviceAsync(string? token, Func<Store.DeviceRow, Task<Reply>> handle)
    {
        var device = Authenticate(token);
        return device is null ? Unpaired() : await handle(device);
    }

    private static Reply Unpaired() => Error(401, "This phone is no longer paired. Sign in again.");

    /// <summary>
    /// "officeId.secret" names the office the token was presented to, so a
    /// token issued by one office buys nothing anywhere else.
    /// </summary>
    private Store.DeviceRow? Authenticate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // The token splits at its first dot, so "abc.d.e" gives office "abc" and secret "d.e"; a
        // dot at the start or at the end rejects the token.
        var dot = token.IndexOf('.');
        if (dot <= 0 || dot == token.Length - 1)
        {
            return null;
        }

        var officeId = token[..dot];
        var secret = token[(dot + 1)..];
        // The office part is compared ordinally against this PC's OfficeId, and the secret is
        // looked up only when that matches.
        return string.Equals(officeId, config.OfficeId, StringComparison.Ordinal)
            ? store.FindDevice(secret)
            : null;
    }

    // ---- /pair ---------------------------------------------------------

    private Reply Pair(JsonElement? body)
    {
        // A missing or non-string serial becomes an empty string, which the check below refuses.
        var serialIn = CustomerLogin.Digits(Str(body, "serial") ?? string.Empty);
        var nameIn = Str(body, "deviceName");

        // Pairing needs verifiedByRelay to be the JSON literal true; a string "true" or the number
        // 1 fails.
        var verified = body?.ValueKind == JsonValueKind.Object
                       && body.Value.TryGetProperty("verifiedByRelay", out var trusted)
                       && trusted.ValueKind == JsonValueKind.True;
        if (!verified || serialIn.Length == 0)
        {
            return Error(403, "Register the phone with the serial number, email and activation key.");
        }

        var login = config.Login;
        // The serial must match the one this PC is logged in with, and a PC with no login refuses
        // every pairing.
        if (login is null || login.Serial != serialIn)
        {
            App.Log($"phone \"{nameIn}\" refused: serial {serialIn} is not the one this PC is logged in for");
            return Error(403, "This office PC is not logged in for that Tally serial.");
        }

        // A blank name becomes "Phone", and any other name is trimmed and cut to 60 characters.
        var name = string.IsNullOrWhiteSpace(nameIn) ? "Phone" : nameIn.Trim();
        if (name.Length > 60)
        {
            name = name[..60];
        }

        // The token returned is OfficeId + "." + secret, the same format Authenticate splits.
        var (id, secret) = store.CreateDevice(name);
        App.Log($"phone \"{name}\" registered (device {id})");
        return Ok(new
        {
            token = config.OfficeId + "." + secret,
            deviceId = id,
            officeName = Environment.MachineName,
            companies = store.Companies().Select(c => new { id = c.Id, name = c.Name, maxSeq = c.Seq })
        });
    }

    // ---- /companies ----------------------------------------------------

    private async Task<Reply> CompaniesAsync(
        Store.DeviceRow device,
        IReadOnlyDictionary<string, string> query,
        CancellationToken ct)
    {
        var wait = 0;
        // A missing, non-numeric, zero or negative wait means no waiting at all.
        if (query.TryGetValue("wait", out var waitIn) && int.TryParse(waitIn, out var seconds))
        {
            wait = Math.Clamp(seconds, 0, MaxWaitSeconds);
        }

        // Long-poll: a change landing anywhere in the store wakes this
        // connection.
        var seen = store.Version;
        // The version is read before the rows, so the wait starts from a point no later than the
        // data just read.
        var rows = store.CompaniesFor(device.Id);
        // It waits only when no company has pending snapshots for this device, and it re-reads the
        // rows only when the wait reports a change; after a timeout the first rows are returned.
        if (wait > 0 && rows.All(c => c.ServerSeq <= c.DeviceSeq)
                     && await store.WaitForChangeAsync(seen, TimeSpan.FromSeconds(wait), ct))
        {
            rows = store.CompaniesFor(device.Id);
        }

        return Ok(new
        {
            officeName = Environment.MachineName,
            companies = rows.Select(c => new
            {
                id = c.Id,
                name = c.Name,
                maxSeq = c.ServerSeq,
                appliedSeq = c.DeviceSeq,
                pending = Math.Max(0L, c.ServerSeq - c.DeviceSeq)
            })
        });
    }

    // ---- /pull ----------------------------------------------------------

    private async Task<Reply> PullAsync(
        Store.DeviceRow device,
        IReadOnlyDictionary<string, string> query,
        CancellationToken ct)
    {
        // The company must parse as a long greater than zero.
        if (!TryLong(query, "company", out var companyId) || companyId <= 0)
        {
            return Error(400, "A company and a sequence number are needed.");
        }

        var since = 0L;
        // since is optional and defaults to 0, but a value that is present and not a non-negative
        // long gives 400.
        if (query.TryGetValue("since", out var sinceIn) && (!long.TryParse(sinceIn, out since) || since < 0))
        {
            return Error(400, "A company and a sequence number are needed.");
        }

        var company = store.Company(companyId);
        if (company is null)
        {
            return Error(404, "That company is not on this phone's PC.");
        }

        // The refresh runs before Pull so the snapshots read next include it; a negative
        // LiveRefreshSeconds is treated as 0.
        await engine.EnsureFreshAsync(
            company.Name, TimeSpan.FromSeconds(Math.Max(0, config.LiveRefreshSeconds)), ct);

        var pull = store.Pull(companyId, since);
        // Pull can still give null, so this case is handled even after the company lookup
        // succeeded.
        if (pull is null)
        {
            return Error(404, "That company is not on this phone's PC.");
        }

        using var buffer = new MemoryStream();
        // The using block closes the writer, which flushes it, before buffer.ToArray reads the
        // bytes below.
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("company", pull.CompanyName);
            w.WriteNumber("serverSeq", pull.ServerSeq);

            // A reply carries either resyncRequired with a message or resetFirst, never both.
            if (pull.ResyncRequired)
            {
                w.WriteBoolean("resyncRequired", true);
                w.WriteString("message", "The office PC needs to send a full copy. Press Sync now there.");
            }
            else
            {
                w.WriteBoolean("resetFirst", pull.ResetFirst);
            }

            w.WriteStartArray("snapshots");
            foreach (var snapshot in pull.Snapshots)
            {
                w.WriteStartObject();
                w.WriteNumber("seq", snapshot.Seq);
                w.WriteBoolean("isFull", snapshot.IsFull);
                w.WriteString("pushedAt", snapshot.PushedAt);
                w.WritePropertyName("data");
                // The stored snapshot JSON is copied in as written, with validation skipped, so it
                // relies on Store holding well-formed JSON.
                w.WriteRawValue(snapshot.Json, true);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteBoolean("hasMore", pull.HasMore);
            w.WriteEndObject();
        }

        // The device is touched only after a pull that reached this point, not after a 400 or 404.
        store.TouchDevice(device.Id);
        return new Reply(200, Encoding.UTF8.GetString(buffer.ToArray()));
    }

    // ---- /ack -----------------------------------------------------------

    private Reply Ack(Store.DeviceRow device, JsonElement? body)
    {
        // Both fields must be JSON numbers that fit in a long, so 1.5 or a quoted "3" is refused;
        // company must be positive and seq non-negative.
        if (body is not
            { ValueKind: JsonValueKind.Object } b
            || !b.TryGetProperty("company", out var c) || c.ValueKind != JsonValueKind.Number
            || !b.TryGetProperty("seq", out var q) || q.ValueKind != JsonValueKind.Number
            || !c.TryGetInt64(out var companyId) || companyId <= 0
            || !q.TryGetInt64(out var seq) || seq < 0)
        {
            return Error(400, "A company and a sequence number are needed.");
        }

        // When Store.Ack returns false the phone gets 404 rather than success.
        return store.Ack(device.Id, companyId, seq)
            ? Ok(new { ok = true })
            : Error(404, "That company is not on this phone's PC.");
    }

    // ---- /history -------------------------------------------------------

    private Reply History(JsonElement? body)
    {
        // Dates must be exactly yyyy-MM-dd and to may not come before from; dates 400 days apart
        // pass, 401 days apart are refused.
        if (body is not
            { ValueKind: JsonValueKind.Object } b
            || !b.TryGetProperty("company", out var c) || c.ValueKind != JsonValueKind.Number
            || !c.TryGetInt64(out var companyId)
            || Str(body, "from") is not { } fromIn
            || Str(body, "to") is not { } toIn
            || !DateOnly.TryParseExact(fromIn, "yyyy-MM-dd", out var from)
            || !DateOnly.TryParseExact(toIn, "yyyy-MM-dd", out var to)
            || to < from
            || to.DayNumber - from.DayNumber > 400)
        {
            return Error(400, "A company and a date range of up to a year are needed.");
        }

        // The company id is not range-checked here; an unknown id simply fails this lookup.
        var company = store.Company(companyId);
        if (company is null)
        {
            return Error(404, "That company is not on this phone's PC.");
        }

        // The engine only queues the request; the result reaches the phone later, and false means
        // the company could not be read now.
        var accepted = engine.RequestHistory(company.Name, from, to);
        return Ok(new
        {
            accepted,
            company = company.Name,
            message = accepted
                ? "Reading that period from Tally; it reaches the phone shortly."
                : "That company is not open in Tally on the PC."
        });
    }

    // ---- /entries: receive (POST) and the phone's poll (GET) -----------

    /// <summary>
    /// Each entry in the phone's batch is staged and waits for the operator
    /// to accept it.
    /// </summary>
    private Reply ReceiveEntries(Store.DeviceRow device, JsonElement? body)
    {
        // Both company and entries are required, and entries must be an array, even an empty one.
        if (body is not
            { ValueKind: JsonValueKind.Object } b
            || !b.TryGetProperty("company", out var cEl) || cEl.ValueKind != JsonValueKind.Number
            || !cEl.TryGetInt64(out var companyId)
            || !b.TryGetProperty("entries", out var entriesEl) || entriesEl.ValueKind != JsonValueKind.Array)
        {
            return Error(400, "A company and a list of entries are needed.");
        }

        var company = store.Company(companyId);
        if (company is null)
        {
            return Error(404, "That company is not on this phone's PC.");
        }

        var accepted = new List<string>();
        var rejected = new List<string>();
        var staged = new List<(string Id, string Kind, string EntryDate, string PartyLedger,
                               decimal Amount, string Ref, string EntryJson)>();
        // Each element is parsed on its own, so one bad entry does not reject the batch; a
        // rejected entry is reported by its id string, or by "?" when it has none.
        foreach (var raw in entriesEl.EnumerateArray())
        {
            var entry = PhoneEntry.From(raw);
            if (entry is null)
            {
                rejected.Add(Str(raw, "id") ?? "?");
                continue;
            }

            // The raw JSON is stored next to the parsed fields so the full entry stays available
            // after staging.
            staged.Add((entry.Id, entry.Kind, entry.Date, entry.Party, entry.Amount, entry.Ref,
                        raw.GetRawText()));
            accepted.Add(entry.Id);
        }

        // Only the count Store reports as staged is logged, for example 1 as "entry" and 3 as
        // "entries", and nothing is logged for 0.
        var stagedNow = store.UpsertPhoneEntries(device.Id, companyId, staged);
        if (stagedNow > 0)
        {
            App.Log($"phone \"{device.Name}\" sent {stagedNow} entr"
                    + $"{(stagedNow == 1 ? "y" : "ies")} for {company.Name}; waiting for Accept");
        }

        // The reply includes the current status of every entry this device has for the company,
        // not only this batch.
        return Ok(new { accepted, rejected, statuses = StatusesFor(device.Id, companyId) });
    }

    private async Task<Reply> EntryStatusesAsync(
        Store.DeviceRow device,
        IReadOnlyDictionary<string, string> query,
        CancellationToken ct)
    {
        if (!TryLong(query, "company", out var companyId) || companyId <= 0)
        {
            return Error(400, "A company is needed.");
        }

        // ?setup=sales also answers which Sales voucher types this company
        // has and where each one's numbering is up to, read from Tally.
        if (!query.TryGetValue("setup", out var setup) || setup != "sales")
        {
            return Ok(new { statuses = StatusesFor(device.Id, companyId) });
        }

        var company = store.Company(companyId);
        if (company is null)
        {
            return Error(404, "That company is not on this phone's PC.");
        }

        object? salesSetup = null;
        string? setupMessage = null;
        try
        {
            // A null result means the engine could not read now; it is reported in salesSetupError
            // while the statuses still come back with status 200.
            var salesTypes = await engine.ReadSalesTypesAsync(company.Name, ct);
            if (salesTypes is null)
            {
                setupMessage = "The office PC is busy reading Tally. Try again in a minute.";
            }
            else
            {
                salesSetup = new
                {
                    voucherTypes = salesTypes.Select(t => new
                    {
                        name = t.Name,
                        nextNumber = t.NextNumber,
                        lastNumber = t.LastNumber
                    })
                };
            }
        }
        catch (TallyRequestException ex)
        {
            App.Log($"{company.Name}: sales voucher types not read for a phone: {ex.Message}");
            setupMessage = "Tally is not answering on the office PC. Open Tally with this company, then try again.";
        }

        // This reply uses the Json.Snapshot options instead of Json.Reply, and salesSetup or
        // salesSetupError stays null when unused.
        return new Reply(200, JsonSerializer.Serialize(new
        {
            statuses = StatusesFor(device.Id, companyId),
            salesSetup,
            salesSetupError = setupMessage
        }, Json.Snapshot));
    }

    /// <summary>
    /// Empty voucher numbers and reasons become null; the query is lazy and runs when the reply is
    /// serialized.
    /// </summary>
    private IEnumerable<object> StatusesFor(long deviceId, long companyId) =>
        store.PhoneEntries(deviceId: deviceId, companyId: companyId).Select(e => new
        {
            id = e.Id,
            status = e.Status,
            voucherNumber = e.VoucherNumber.Length > 0 ? e.VoucherNumber : null,
            reason = e.Reason.Length > 0 ? e.Reason : null,
            decidedAt = e.DecidedAt
        });

    // ---- /licence -------------------------------------------------------

    /// <summary>
    /// The office PC's own Tally licence, read live from Tally.
    /// </summary>
    private async Task<Reply> LicenceAsync(CancellationToken ct)
    {
        // The licence is read through the first configured company, or with null when none is
        // configured.
        var licence = await engine.ReadLicenceAsync(config.Companies.FirstOrDefault(), ct);
        var serial = licence?.SerialNumber.Trim() ?? string.Empty;
        // A serial that is blank or made only of zeros, such as "0000", is reported as null.
        if (serial.Length == 0 || serial.Trim('0').Length == 0)
        {
            serial = string.Empty;
        }

        return Ok(new
        {
            officeName = Environment.MachineName,
            licensed = licence is not null,
            serial = serial.Length == 0 ? null : serial,
            email = licence?.AdminEmail is { Length: > 0 } email ? email.Trim() : null,
            educational = licence?.IsEducational ?? false,
            edition = licence?.Edition
        });
    }

    /// <summary>
    /// Gives a property's value only when the body is an object and the property is a JSON string;
    /// an id sent as the number 5 gives null.
    /// </summary>
    private static string? Str(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } b
        && b.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// value is 0 whenever the name is missing or does not parse, and callers still check the range
    /// themselves.
    /// </summary>
    private static bool TryLong(IReadOnlyDictionary<string, string> query, string name, out long value)
    {
        value = 0;
        return query.TryGetValue(name, out var raw) && long.TryParse(raw, out value);
    }
}
