/*
 * Registers a company with the activation relay, signs an existing one in with its mailed key, and
 * checks whether the relay answers. Registration and sign-in send JSON through PostAsync on one
 * shared HttpClient. PostAsync turns timeouts, connection failures and unparsable bodies into an
 * error string; otherwise it hands back the status and parsed document. Callers read fields with
 * Str, Int and Flag, which give "", 0 or false for anything missing or of the wrong JSON type. A
 * successful sign-in stores the normalised key encrypted by Protect.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Security.Cryptography;
using System.Linq;
using static TallyConnector.Relay.App;

namespace TallyConnector.Relay;

/// <summary>
/// Ok and Message come from both outcomes; Renewed and TrialEndsOn are only set on success,
/// TrialOffered and TrialDays only on refusal.
/// </summary>
public sealed record RegisterOutcome(bool Ok, string Message)
{
    /// <summary>
    /// Taken from the relay's renewed flag; the message then tells the user the earlier key is
    /// void.
    /// </summary>
    public bool Renewed { get; init; }

    /// Whether the relay offers a trial to a company it refused, and for how many days.
    public bool TrialOffered { get; init; }
    public int TrialDays { get; init; }

    /// The day a trial started by this registration runs till, as the relay sent it.
    public string? TrialEndsOn { get; init; }
}

/// What the relay said about the key and computer the connector holds, when it
/// could be asked.
public abstract record LoginResult
{
    public sealed record Ok(CustomerLogin Login) : LoginResult;

    /// <summary>
    /// Only a 403 from the relay becomes Refused; the support contact comes from the answer's
    /// support object, or "" when absent.
    /// </summary>
    public sealed record Refused(string Message, bool Expired, string SupportPhone, string SupportEmail) : LoginResult
    {
        public bool WrongKey { get; init; }
        public bool NoKey { get; init; }

        /// <summary>
        /// Adds the contact line when either value is non-empty, e.g. phone "123" and no email
        /// gives "Refused.\n\nPhone 123   Email ".
        /// </summary>
        public string MessageWithContact => SupportPhone is { Length: > 0 } || SupportEmail is { Length: > 0 }
            ? $"{Message}\n\nPhone {SupportPhone}   Email {SupportEmail}"
            : Message;
    }

    public sealed record Unreachable(string Message) : LoginResult;
}

/// Talks to the activation relay: registering a new company, signing an
/// existing one in with the key the relay mailed, and asking whether the relay
/// itself is reachable.
public static class Licensing
{
    /// <summary>
    /// One client for every call; its 20-second timeout surfaces as OperationCanceledException,
    /// which the callers catch.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly JsonSerializerOptions Body =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// What the key is wrapped with on this computer.
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalbeLor-Connector-Key-v1");

    /// <summary>
    /// LocalMachine scope lets any account on this computer decrypt the value, but not another
    /// computer; the prefix lets Unprotect recognise the format, and any failure, including
    /// non-Windows platforms, yields "".
    /// </summary>
    public static string Protect(string key)
    {
        try
        {
            return "dpapi:" + Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// A value without the prefix, such as the "" from a failed Protect, gives ""; bad base64 or
    /// data protected elsewhere throws and also gives "".
    /// </summary>
    public static string Unprotect(string stored)
    {
        if (!stored.StartsWith("dpapi:", StringComparison.Ordinal)) return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(stored["dpapi:".Length..]), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// Only the letters and digits of what was typed belong to the key; the
    /// dashes and spaces are display, nothing more.
    public static string NormaliseKey(string typed) =>
        new(typed.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    public static async Task<RegisterOutcome> RegisterAsync(
        Config config, string serial, string email, string name, string phone,
        bool trial = false, CancellationToken ct = default)
    {
        // The serial is cut to its digits, the other fields are trimmed, and the machine name goes
        // along.
        var answer = await PostAsync(config, "/v1/connector/register",
            new { serial = CustomerLogin.Digits(serial), email = email.Trim(), name = name.Trim(), phone = phone.Trim(), host = Environment.MachineName, trial },
            ct);
        // Network and parse failures keep their own message and get no support line.
        if (answer.Error is not null) return new RegisterOutcome(false, answer.Error);

        // PostAsync sets Doc whenever Error is null, so the null-forgiving read holds.
        using var doc = answer.Doc!;
        // Falls back to a default element when there is no support object, so Str returns "" for
        // it.
        var refusals = doc.RootElement.ValueKind == JsonValueKind.Object &&
            doc.RootElement.TryGetProperty("support", out var s) ? s : default;
        // The contact line is added only when a phone is given.
        var sheet = Str(refusals, "phone").Length > 0
            ? "\n\nPhone " + Str(refusals, "phone") + "   Email " + Str(refusals, "email")
            : "";

        // Success needs both HTTP 200 and ok true; any other answer takes the refusal path below.
        if (answer.Status == HttpStatusCode.OK && Flag(doc.RootElement, "ok"))
        {
            var renewed = Flag(doc.RootElement, "renewed");

            // A trial end date is kept only when trial is true and expiresOn is a non-empty
            // string.
            string? ends = Flag(doc.RootElement, "trial") &&
                Str(doc.RootElement, "expiresOn") is { Length: > 0 } day ? day : null;
            var note = renewed
                ? "A new activation key has been sent to your mail (" + Str(doc.RootElement, "sentTo") +
                  "). The old one no longer works anywhere."
                : "An activation key has been sent to your mail (" + Str(doc.RootElement, "sentTo") + ").";
            return new RegisterOutcome(true, ends is not null
                ? "Your free month has started and runs till " + CustomerLogin.Friendly(ends) + ". " + note
                : note)
            { Renewed = renewed, TrialEndsOn = ends };
        }

        // With no error text, e.g. HTTP 500 gives "The relay answered HTTP 500." followed by any
        // contact line.
        var error = Str(doc.RootElement, "error");
        return new RegisterOutcome(false,
            (error.Length > 0 ? error : $"The relay answered HTTP {(int)answer.Status}.") + sheet)
        { TrialOffered = Flag(doc.RootElement, "trialAvailable"), TrialDays = Int(doc.RootElement, "trialDays") };
    }

    public static async Task<LoginResult> LoginAsync(
        Config config, string serial, string email, string key, CancellationToken ct = default)
    {
        // The same normalised key is sent and protected, so "ab-12 cd" is stored as AB12CD,
        // exactly what the relay checked.
        var normalised = NormaliseKey(key);
        var answer = await PostAsync(config, "/v1/connector/login",
            new { serial = CustomerLogin.Digits(serial), email = email.Trim(), key = normalised, host = Environment.MachineName },
            ct);
        if (answer.Error is not null) return new LoginResult.Unreachable(answer.Error);

        using var doc = answer.Doc!;
        var refusals = doc.RootElement.ValueKind == JsonValueKind.Object &&
            doc.RootElement.TryGetProperty("support", out var s) ? s : default;
        var phone = Str(refusals, "phone");
        var mail = Str(refusals, "email");

        // A success without a customer object is treated like a failed answer.
        if (answer.Status == HttpStatusCode.OK && Flag(doc.RootElement, "ok") &&
            doc.RootElement.TryGetProperty("customer", out var c))
        {
            // With no user object every user field reads empty and LoginCount 0.
            var user = doc.RootElement.TryGetProperty("user", out var u) ? u : default;
            // KeyProtected is "" if encryption failed; CheckedAt is recorded in UTC.
            return new LoginResult.Ok(new CustomerLogin
            {
                Serial = Str(c, "serial"),
                Email = Str(c, "email"),
                Name = Str(c, "name"),
                ExpiresOn = Str(c, "expiresOn") is { Length: > 0 } d ? d : null,
                Flavour = Str(c, "flavour"),
                UserName = Str(user, "name"),
                UserPhone = Str(user, "phone"),
                KeySent = Str(user, "keySentAt").Length > 0,
                KeySentTo = Str(user, "keySentTo"),
                KeyProtected = Protect(normalised),
                LoginCount = user.ValueKind == JsonValueKind.Object &&
                    user.TryGetProperty("loginCount", out var lc) && lc.TryGetInt32(out var n) ? n : 0,
                SupportPhone = phone, SupportEmail = mail,
                CheckedAt = DateTime.UtcNow
            });
        }

        var error = Str(doc.RootElement, "error");
        // Any status other than 403, even one the relay answered, is reported as Unreachable.
        return answer.Status == HttpStatusCode.Forbidden
            ? new LoginResult.Refused(error.Length > 0 ? error : "Refused.",
                Flag(doc.RootElement, "expired"), phone, mail)
            { WrongKey = Flag(doc.RootElement, "wrongKey"), NoKey = Flag(doc.RootElement, "noKey") }
            : new LoginResult.Unreachable(error.Length > 0 ? error
                : $"The DalbeLor server answered HTTP {(int)answer.Status}.");
    }

    /// Whether the relay itself can be reached at all, by asking for /v1/health.
    public static async Task<(bool Reachable, string Message)> RelayReachableAsync(
        Config config, CancellationToken ct = default)
    {
        try
        {
            // The linked source caps the health check at 8 seconds, shorter than the client's 20,
            // while still following the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var res = await Http.GetAsync(config.RelayUrl.TrimEnd('/') + "/v1/health", timeout.Token);
            return res.IsSuccessStatusCode ? (true, "reachable") : (false, $"answered HTTP {(int)res.StatusCode}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only reached for the timeout; a cancelled caller token skips this filter and the
            // exception propagates.
            return (false, "did not answer in time");
        }
        catch (HttpRequestException e)
        {
            return (false, Scrub("cannot be reached: " + e.Message));
        }
    }

    /// <summary>
    /// Either Error is set and Doc is null, or Doc is set; Status is 0 when nothing came back.
    /// </summary>
    private sealed record Answer(HttpStatusCode Status, JsonDocument? Doc, string? Error);

    private static async Task<Answer> PostAsync(
        Config config, string path, object body, CancellationToken ct)
    {
        var url = config.RelayUrl.TrimEnd('/') + path;
        HttpStatusCode status;
        string raw;
        try
        {
            using var res = await Http.PostAsJsonAsync(url, body, Body, ct);
            status = res.StatusCode;
            // Reading the body sits inside the try so a dropped connection mid-read is reported
            // the same way.
            raw = await res.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new Answer(0, null, "The DalbeLor server did not answer in time.");
        }
        catch (HttpRequestException e)
        {
            return new Answer(0, null, Scrub("Could not reach the DalbeLor server: " + e.Message));
        }

        try
        {
            // Bodies of every status are parsed, since refusals carry JSON too; an empty body
            // throws JsonException.
            return new Answer(status, JsonDocument.Parse(raw), null);
        }
        catch (JsonException)
        {
            return new Answer(status, null,
                $"The DalbeLor server answered HTTP {(int)status} with something that was not an answer.");
        }
    }

    /// <summary>
    /// Gives "" for a non-object element, a missing property, or a non-string value.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Gives 0 unless the property is a number that fits in an int; 3.5 also gives 0.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// Only a JSON true counts; "true" as a string or 1 is false.
    /// </summary>
    private static bool Flag(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
