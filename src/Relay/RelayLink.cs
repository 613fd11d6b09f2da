using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TallyConnector.Relay;

/// <summary>
/// Keeps this office PC dialled out to the DalbeLor relay and serves the phone requests for ITS OWN office.
///
/// The office end of the design: the connection is OUTBOUND (the PC calls DalbeLor and DalbeLor never dials in, so this works on
/// any office internet with no router setup), one WebSocket per connector, authenticated by the office scope secret sent as a
/// header. The relay then carries the phone's request to this PC, which answers it exactly as it would on the local office network.
///
/// Protocol between relay and connector:
///   connector → relay, text: {"type":"hello","version":"...","machine":"...","serial":...}   — once, right after connecting
///   relay → connector, text: {"type":"request","id":"...","method":"GET|POST","path":"/v1/login","query":{...},"body":{...}|null,"token":"..."|null}
///   connector → relay, binary: a 4-byte big-endian header length, the header {"type":"response","id":"<same id>","status":200}, then the body
///   connector → relay, text: {"type":"login","serial":N}   — told at the moment of login
/// Requests are matched to responses by id, so several phones can be served at once.
/// </summary>
public sealed class RelayLink
{
    private const int ReceiveBuffer = 65536;

    private readonly Config _config;
    private readonly PhoneService _phones;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private CancellationTokenSource? _stop;
    private Task? _loop;
    private ClientWebSocket? _ws;

    public RelayLink(Config config, PhoneService phones)
    {
        _config = config;
        _phones = phones;
    }

    /// <summary>Connected / Connecting / Disconnected / Stopped.</summary>
    public RelayState State { get; private set; }

    /// <summary>The reason for the current state, for the dashboard — why it is not connected when it is not: DNS, TLS, 401, the network.</summary>
    public string? LastError { get; private set; }

    /// <summary>Raised on the connection's own thread whenever the state changes.</summary>
    public event Action? StateChanged;

    public Uri Endpoint
    {
        get
        {
            var url = new UriBuilder(_config.RelayUrl.TrimEnd('/'));
            // An http relay URL uses plain ws. Any other scheme, https included, becomes wss.
            url.Scheme = url.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ? "ws" : "wss";
            url.Path = "/v1/connector/ws";
            return url.Uri;
        }
    }

    public void Start()
    {
        // Start does nothing while a loop is running. Calling it a second time never opens a
        // second socket.
        if (_loop != null) return;
        if (!_config.IsSetUp) return; // an un-configured PC has no connector secret to authenticate the socket with
        _stop = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    public async Task StopAsync()
    {
        var stop = _stop;
        var loop = _loop;
        if (stop == null || loop == null) return;
        stop.Cancel();
        // StopAsync waits at most 5s for the loop to end. Even on a timeout or an error it clears
        // the fields and reports Stopped, so Start can be called again.
        try { await loop.WaitAsync(TimeSpan.FromSeconds(5)); }
        catch { /* the loop's shutdown closes the socket and returns within this */ }
        finally { _loop = null; _stop = null; SetState(RelayState.Stopped, null); }
    }

    /// <summary>Tell the relay this PC just logged in. No-op when not connected.</summary>
    public void AnnounceLogin()
    {
        if (State != RelayState.Connected) return;
        // The send is not awaited, so an error from it is never observed here.
        SendTextAsync(JsonSerializer.Serialize(new { type = "login", serial = _config.Login?.Serial }, Json.Reply), CancellationToken.None);
    }

    // --- the connection, and keeping it up

    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

    private async Task RunAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            SetState(RelayState.Connecting);
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + _config.OfficeSecret);
            // identifies the connector and its version to the relay
            ws.Options.SetRequestHeader("User-Agent", "DalbeLorConnector/" + App.Version + " (Windows)");
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);

            var holdOff = false;
            try
            {
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                    await ws.ConnectAsync(Endpoint, connectTimeout.Token);
                }
                // _ws is set only after the connect succeeds. Until then SendTextAsync finds no
                // socket, and login announcements are dropped, not queued.
                _ws = ws;
                backoff = TimeSpan.FromSeconds(2);
                SetState(RelayState.Connected);
                App.Log("relay: connected");
                await SendTextAsync(JsonSerializer.Serialize(new { type = "hello", version = App.Version, machine = Environment.MachineName, serial = _config.Login?.Serial }, Json.Reply), ct);
                holdOff = await ReceiveLoopAsync(ws, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { LastError = Describe(ex); App.Log("relay: " + LastError); }
            finally { _ws = null; }

            if (ct.IsCancellationRequested) break;
            // When the relay closed the connection normally, LastError still holds that close
            // reason, so the dashboard shows it.
            SetState(RelayState.Disconnected, LastError);
            // Back off when the relay has already decided to leave this PC be (superseded by another connector, or the office
            // is out of time); otherwise the normal 2s→60s ramp.
            var wait = holdOff ? MaxBackoff : backoff;
            // A cancel during the wait ends the loop at once, with no further attempt to connect.
            try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
            // The back-off doubles after every failed attempt and stops at 60s, so the waits go 2,
            // 4, 8, 16, 32, 60, 60 seconds. A successful connect sets it back to 2s.
            backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
        }

        // _ws is already null by this point, because the finally above clears it on every path out
        // of the try. This block therefore never runs.
        if (_ws is { State: WebSocketState.Open })
        {
            try
            {
                using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", closeTimeout.Token);
            }
            catch { /* closing regardless */ }
        }
    }

    /// <summary>the relay's close codes for when it decides this office's connector should stand down. Both mean the same
    /// thing to this PC: back off and show it, never reconnect in a tight loop, because the relay is only going to close it again.</summary>
    private const int ReplacedCloseCode = 4000;
    private const int ExpiredCloseCode = 4003;

    private async Task<bool> ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[ReceiveBuffer];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame with no status counts as code 0, which falls through to the
                    // generic message below.
                    var code = (int)(ws.CloseStatus ?? 0);
                    if (code == ReplacedCloseCode)
                    {
                        LastError = "another connector for this office is connected";
                        App.Log("relay: closed this connection - another connector for this office took its place");
                        // Returning true makes RunAsync wait the full 60s before it redials,
                        // whatever the ramp has reached. The relay would only close a quicker
                        // reconnect again.
                        return true;
                    }
                    if (code == ExpiredCloseCode)
                    {
                        LastError = ws.CloseStatusDescription is { Length: > 0 } reason ? reason : "DalbeLor has expired - renew to carry on";
                        App.Log($"relay: closed this connection - {LastError}. The phones cannot be served until it is renewed.");
                        return true;
                    }
                    LastError = $"the relay closed the connection ({code} {ws.CloseStatusDescription})";
                    App.Log("relay: " + LastError);
                    return false;
                }
                // A message can come in over several frames, so they are collected until
                // EndOfMessage. A message larger than 64 KiB still arrives whole.
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            // Binary and other non-text messages are read in full and then ignored. Only text
            // frames carry requests.
            if (result.MessageType != WebSocketMessageType.Text) continue;
            // Dispatch starts the request's work and returns without waiting for it, so one slow
            // request never holds up the next frame. Replies can therefore go out in a different
            // order from the requests, and the relay pairs them up by id.
            Dispatch(ws, message.ToArray(), ct); // answering a request must not hold up the next frame
        }
        return false;
    }

    /// <summary>a request the relay is carrying across from one phone.</summary>
    private sealed record PhoneRequest(string Id, string Method, string Path, IReadOnlyDictionary<string, string> Query, JsonElement? Body, string? Token);

    private void Dispatch(ClientWebSocket ws, byte[] bytes, CancellationToken ct)
    {
        PhoneRequest request;
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            var frame = doc.RootElement;
            // Any text frame whose type is not "request" is dropped without a log.
            if (!frame.TryGetProperty("type", out var type) || type.GetString() != "request") return;

            var query = new Dictionary<string, string>(StringComparer.Ordinal);
            if (frame.TryGetProperty("query", out var q) && q.ValueKind == JsonValueKind.Object)
                foreach (var prop in q.EnumerateObject())
                    query[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ToString();

            request = new PhoneRequest(
                frame.GetProperty("id").GetString() ?? string.Empty,
                frame.TryGetProperty("method", out var m) ? m.GetString() ?? "GET" : "GET",
                frame.TryGetProperty("path", out var p) ? p.GetString() ?? "/" : "/",
                query,
                frame.TryGetProperty("body", out var b) && b.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) ? b.Clone() : null,
                frame.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null);
        }
        catch (Exception ex) { App.Log("relay: could not read a frame: " + ex.Message); return; }

        _ = Task.Run(() => ServeAsync(ws, request, ct), ct);
    }

    private async Task ServeAsync(ClientWebSocket ws, PhoneRequest request, CancellationToken ct)
    {
        PhoneService.Reply answer;
        try
        {
            answer = await _phones.HandleAsync(request.Method, request.Path, request.Query, request.Body, request.Token, ct);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            App.Log($"relay: request {request.Path} failed: {ex.Message}");
            // Any other failure still sends a 500 with the same id, so the phone is not left
            // waiting.
            answer = new PhoneService.Reply(500, "{\"error\":\"The office PC could not complete that. Try again shortly.\"}");
        }

        // The frame: a 4-byte big-endian length of the header's encoded bytes, the header object ("type" first, then "id" and
        // "status"), and the body last.
        var head = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "response", id = request.Id, status = answer.Status }, Json.Reply));
        var body = Encoding.UTF8.GetBytes(answer.Body);
        var frame = new byte[4 + head.Length + body.Length];
        // For a 20-byte header and a 100-byte body the frame holds 124 bytes: the bytes 00 00 00
        // 14, then the header, then the body.
        BinaryPrimitives.WriteInt32BigEndian(frame, head.Length);
        head.CopyTo(frame, 4);
        body.CopyTo(frame, 4 + head.Length);
        try { await SendAsync(ws, frame, WebSocketMessageType.Binary, ct); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            // the connection closed while we were answering
            App.Log($"relay: could not send the answer for {request.Path}: {ex.Message}");
        }
    }

    /// <summary>tell the relay this connector's state outside a request/response, as a text frame.</summary>
    private Task SendTextAsync(string json, CancellationToken ct)
    {
        var ws = _ws;
        return ws == null ? Task.CompletedTask : SendAsync(ws, Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, ct);
    }

    private async Task SendAsync(ClientWebSocket ws, byte[] bytes, WebSocketMessageType type, CancellationToken ct)
    {
        // Every send from every request, and the hello and login texts, goes through this one
        // lock. A WebSocket allows only one send at a time, and two overlapping sends would break
        // the stream.
        await _sendLock.WaitAsync(ct);
        // A socket that closed while waiting for the lock has its send skipped, so no error is
        // raised.
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(new ArraySegment<byte>(bytes), type, endOfMessage: true, ct); }
        finally { _sendLock.Release(); }
    }

    private void SetState(RelayState state, string? error = null)
    {
        State = state;
        // A null error keeps the previous LastError, so the message from a failed attempt stays
        // visible during Connecting.
        if (error != null) LastError = error;
        // An exception from a handler is logged and ignored, so it cannot break the connection
        // loop.
        try { StateChanged?.Invoke(); }
        catch (Exception ex) { App.Log("relay: state handler failed: " + ex.Message); }
    }

    private static string Describe(Exception ex) => ex switch
    {
        WebSocketException { Message: var m } when m.Contains("401", StringComparison.Ordinal) => "the relay refused this PC's secret (401)",
        WebSocketException w => "could not connect: " + w.Message,
        OperationCanceledException => "the relay did not answer in time",
        _ => ex.Message,
    };
}

/// <summary>A party's identity details: name, address, state, GSTIN and registration.</summary>
public sealed record PartyDetails(
    string MailingName,
    IReadOnlyList<string> Address,
    string State,
    string Gstin,
    string RegistrationType,
    string Country,
    string Pincode,
    bool BillWise)
{
    /// <summary>
    /// Empty parts are left out, so no stray separator appears. A party with no GSTIN is still
    /// labelled as unregistered.
    /// </summary>
    public string Summary => string.Join("  ·  ", new[] { string.Join(", ", Address), State,
        Gstin.Length > 0 ? "GSTIN " + Gstin : "no GSTIN (unregistered)" }.Where(s => s.Length > 0));
}
