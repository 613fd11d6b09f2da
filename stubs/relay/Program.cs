// Stand-in for the DalbeLor relay server; it is not a rebuild of it. The relay is two things to the
// connector, and this stands in for both on 127.0.0.1:
//   - the licence server. As a stand-in it cannot check a key, so it always refuses: register and
//     login answer 403 with an error text and the support contacts. No key is made or accepted.
//   - the phones' go-between. A connector dials in over a WebSocket with its office secret; a phone's
//     HTTP request to /v1/office/{officeId}/{path} is carried to that office's connector as a request
//     frame, and the connector's binary answer of the same id goes back as the HTTP response. It never
//     vouches for a phone (verifiedByRelay is always false), because it cannot check a licence.
// It runs on .NET, not Mono, because Mono's HttpListener cannot accept WebSockets.
//
//   dotnet run --project stubs/relay -- [--port 9001]
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = 9001;
for (var i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Relay stand-in listening on http://127.0.0.1:{port}/");

var relay = new Relay();
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => relay.HandleAsync(context));
}

/// <summary>One connected connector: its socket, the one-at-a-time send, and the phone requests awaiting its answer.</summary>
sealed class Connector(WebSocket socket)
{
    public WebSocket Socket { get; } = socket;
    public SemaphoreSlim SendLock { get; } = new(1, 1);
    public ConcurrentDictionary<string, TaskCompletionSource<(int Status, byte[] Body)>> Waiting { get; } = new();
}

sealed class Relay
{
    const int ReplacedCloseCode = 4000;
    static readonly object Support = new { phone = "1800 000 000", email = "support@dalbelor.example" };

    readonly ConcurrentDictionary<string, Connector> _offices = new();

    public async Task HandleAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        try
        {
            if (path == "/v1/health")
                await ReplyAsync(context, 200, new { ok = true });
            else if (path is "/v1/connector/register" or "/v1/connector/login" && context.Request.HttpMethod == "POST")
                await ReplyAsync(context, 403, new
                {
                    error = "This relay is a stand-in and cannot check a licence, so it registers no PC and accepts no key.",
                    support = Support,
                });
            else if (path == "/v1/connector/ws")
                await ConnectorAsync(context);
            else if (path.StartsWith("/v1/office/", StringComparison.Ordinal))
                await PhoneAsync(context, path["/v1/office/".Length..]);
            else
                await ReplyAsync(context, 404, new { error = "No such endpoint on the relay." });
        }
        catch (Exception e) when (e is HttpListenerException or WebSocketException or IOException or ObjectDisposedException)
        {
            Console.Error.WriteLine($"{path}: {e.Message}");
        }
    }

    async Task ConnectorAsync(HttpListenerContext context)
    {
        var bearer = context.Request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ", StringComparison.Ordinal)
            ? auth["Bearer ".Length..].Trim() : "";
        if (bearer.Length == 0 || !context.Request.IsWebSocketRequest)
        {
            await ReplyAsync(context, 401, new { error = "A connector presents its office secret." });
            return;
        }

        // The office id is public: the first 24 hex digits of the secret's SHA-256.
        var officeId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(bearer)))[..24];
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var connector = new Connector(socket);
        if (_offices.TryGetValue(officeId, out var earlier))
            await CloseAsync(earlier, (WebSocketCloseStatus)ReplacedCloseCode, "another connector for this office connected");
        _offices[officeId] = connector;
        Console.WriteLine($"office {officeId}: connector connected");

        try { await ReceiveAsync(officeId, connector); }
        finally
        {
            _offices.TryRemove(new KeyValuePair<string, Connector>(officeId, connector));
            foreach (var waiting in connector.Waiting.Values) waiting.TrySetResult((503, Error("The office PC went offline.")));
            Console.WriteLine($"office {officeId}: connector gone");
        }
    }

    static async Task ReceiveAsync(string officeId, Connector connector)
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        while (connector.Socket.State == WebSocketState.Open)
        {
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await connector.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var bytes = message.ToArray();
            if (result.MessageType == WebSocketMessageType.Text)
            {
                // hello and login: what the connector says of itself.
                Console.WriteLine($"office {officeId}: {Encoding.UTF8.GetString(bytes)}");
                continue;
            }

            // A response: 4-byte big-endian header length, the header {"type","id","status"}, then the body.
            var headLength = BinaryPrimitives.ReadInt32BigEndian(bytes);
            using var head = JsonDocument.Parse(bytes.AsMemory(4, headLength));
            var id = head.RootElement.GetProperty("id").GetString() ?? "";
            if (connector.Waiting.TryRemove(id, out var waiting))
                waiting.TrySetResult((head.RootElement.GetProperty("status").GetInt32(), bytes[(4 + headLength)..]));
        }
    }

    async Task PhoneAsync(HttpListenerContext context, string rest)
    {
        var slash = rest.IndexOf('/');
        var officeId = slash < 0 ? rest : rest[..slash];
        if (!_offices.TryGetValue(officeId, out var connector))
        {
            await ReplyAsync(context, 503, new { error = "The office PC is not connected. Open the connector there." });
            return;
        }

        JsonNode? body = null;
        if (context.Request.HasEntityBody)
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            body = text.Trim().Length == 0 ? null : JsonNode.Parse(text);
        }
        // Only a relay that has checked the phone's licence may vouch for it; this one cannot, and a
        // phone's own claim is not carried across.
        if (body is JsonObject fields) fields["verifiedByRelay"] = false;

        var query = new JsonObject();
        foreach (var key in context.Request.QueryString.AllKeys.OfType<string>())
            query[key] = context.Request.QueryString[key];
        var auth = context.Request.Headers["Authorization"];
        var id = Guid.NewGuid().ToString("N");
        var frame = new JsonObject
        {
            ["type"] = "request",
            ["id"] = id,
            ["method"] = context.Request.HttpMethod,
            ["path"] = slash < 0 ? "/" : rest[slash..],
            ["query"] = query,
            ["body"] = body,
            ["token"] = auth is not null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth["Bearer ".Length..].Trim() : null,
        };

        var answer = new TaskCompletionSource<(int Status, byte[] Body)>(TaskCreationOptions.RunContinuationsAsynchronously);
        connector.Waiting[id] = answer;
        await connector.SendLock.WaitAsync();
        try { await connector.Socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { connector.SendLock.Release(); }

        // Long enough for the phones' long-poll of 30 seconds.
        var (status, reply) = await answer.Task.WaitAsync(TimeSpan.FromSeconds(60))
            .ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : (504, Error("The office PC did not answer in time.")));
        connector.Waiting.TryRemove(id, out _);
        await WriteAsync(context, status, reply);
    }

    static async Task CloseAsync(Connector connector, WebSocketCloseStatus code, string reason)
    {
        await connector.SendLock.WaitAsync();
        try { await connector.Socket.CloseOutputAsync(code, reason, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { connector.SendLock.Release(); }
    }

    static byte[] Error(string message) => JsonSerializer.SerializeToUtf8Bytes(new { error = message });

    static Task ReplyAsync(HttpListenerContext context, int status, object body) =>
        WriteAsync(context, status, JsonSerializer.SerializeToUtf8Bytes(body));

    static async Task WriteAsync(HttpListenerContext context, int status, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }
}
