using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TallyConnector.Tally;

public sealed class TallyClient
{
    private readonly HttpClient _http;
    private TimeSpan _timeout;

    public string Url { get; }

    public TallyClient(string url, TimeSpan timeout)
    {
        _timeout = timeout;
        // The proxy is bypassed so a local Tally address is not sent through a system proxy.
        _http = new HttpClient(new HttpClientHandler { UseProxy = false, Proxy = null }) { Timeout = _timeout };
        Url = url;
    }

    /// <summary>
    /// One round trip to Tally, returning the raw response body. HTTP failures and timeouts are
    /// mapped to <see cref="TallyRequestException"/>.
    /// </summary>
    public async Task<string> PostRawAsync(string xml, string label, CancellationToken ct = default)
    {
        try
        {
            using var content = new StringContent(xml, Encoding.UTF8, "text/xml");
            using var res = await _http.PostAsync(Url, content, ct);
            if (!res.IsSuccessStatusCode)
                throw new TallyRequestException($"Tally returned HTTP {(int)res.StatusCode} for {label}.");

            // Read bytes and decode as UTF-8 regardless of the response's declared charset.
            var body = await res.Content.ReadAsByteArrayAsync(ct);
            return Encoding.UTF8.GetString(body);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TallyRequestException(
                $"Tally did not answer within {_timeout.TotalSeconds:N0}s for {label}. " +
                "Either it is busy, or the date range asked for is too wide.");
        }
        catch (HttpRequestException e)
        {
            throw new TallyRequestException(
                $"Could not reach Tally at {Url} ({label}): {e.Message} " +
                "Check Tally is open, and that F1 > Settings > Connectivity has \"TallyPrime acts as\" set to Both on port 9000.");
        }
    }

    public async Task<XDocument> PostAsync(string xml, string label, CancellationToken ct = default)
    {
        var text = await PostRawAsync(xml, label, ct);

        // Tally can answer HTTP 200 with a LINEERROR body, so the status alone does not show
        // success. Only the first error is reported.
        var err = Regex.Match(text, @"<LINEERROR>(.*?)</LINEERROR>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (err.Success)
        {
            var msg = err.Groups[1].Value.Trim();
            throw new TallyRequestException($"Tally rejected the {label} request: " + (msg.Length > 0 ? msg : "unknown TDL error"));
        }

        // An empty or whitespace body becomes an empty ENVELOPE rather than a parse failure.
        return string.IsNullOrWhiteSpace(text) ? new XDocument(new XElement("ENVELOPE")) : Parse(text, label);
    }

    /// <summary>
    /// Parses Tally's response after repairing the ways it can be malformed: unescaped ampersands,
    /// control characters, references to illegal characters and undeclared namespace prefixes.
    /// </summary>
    public static XDocument Parse(string text, string label = "response")
    {
        // Tally does not reliably escape names; a bare & (eg "M/s A & B") breaks the document.
        // Escape any & that is not already a valid entity reference.
        var cleaned = Regex.Replace(text, @"&(?!(?:amp|lt|gt|quot|apos|#\d+|#x[0-9a-fA-F]+);)", "&amp;");
        // XML 1.0 forbids these control characters outright, in any form. Tab/LF/CR and
        // everything >= 0x20 stay.
        cleaned = Regex.Replace(cleaned, @"[\x00-\x08\x0B\x0C\x0E-\x1F]", string.Empty);
        // Numeric character references to characters XML does not allow are dropped as well,
        // in both hex and decimal form.
        cleaned = Regex.Replace(
            cleaned,
            @"&#(?:x([0-9a-fA-F]+)|(\d+));",
            m =>
            {
                var hex = m.Groups[1].Success;
                // A reference too large for int fails TryParse and is dropped, eg &#99999999999;.
                if (!int.TryParse(hex ? m.Groups[1].Value : m.Groups[2].Value,
                        hex ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var code)) return string.Empty;
                if (!IsLegalXmlChar(code)) return string.Empty;
                return m.Value;
            });

        // Runs last so the prefix scan sees the repaired text.
        cleaned = DeclareStrayPrefixes(cleaned);

        try { return XDocument.Parse(cleaned, LoadOptions.None); }
        catch (Exception e) { throw new TallyRequestException($"Could not parse Tally's {label}: {e.Message}"); }
    }

    /// <summary>
    /// Wraps the document in a <c>PPWRAP</c> element that declares every namespace prefix the
    /// document uses but never declares. A document with no stray prefix is returned untouched.
    /// </summary>
    private static string DeclareStrayPrefixes(string xml)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Collects prefixes from element names, open and close, and then from attribute names.
        foreach (Match m in Regex.Matches(xml, @"</?([A-Za-z_][\w.-]*):"))
            used.Add(m.Groups[1].Value);
        foreach (Match m in Regex.Matches(xml, @"\s([A-Za-z_][\w.-]*):[\w.-]+\s*="))
            used.Add(m.Groups[1].Value);
        // These two are bound by XML itself and never need declaring.
        used.Remove("xml"); used.Remove("xmlns");
        // Only declarations on the root element's start tag cover the whole document; a prefix
        // declared on an inner element is declared on the wrapper too, for its other uses.
        var root = Regex.Match(xml, @"<[A-Za-z_][^>]*>").Value;
        foreach (Match m in Regex.Matches(root, @"xmlns:([A-Za-z_][\w.-]*)\s*=")) used.Remove(m.Groups[1].Value);
        if (used.Count == 0) return xml;

        // The document's own prolog has to stay first.
        var prolog = string.Empty;
        var body = xml;
        // Only a declaration at the very start is moved; anything else stays inside the wrapper.
        Match pm = Regex.Match(xml, @"^\s*<\?xml[^>]*\?>");
        if (pm.Success)
        {
            prolog = pm.Value;
            body = xml.Substring(pm.Length);
        }
        // Ordinal ordering makes the wrapper identical for the same set of prefixes. The namespace
        // URIs only have to be distinct per prefix.
        var attrs = string.Concat(
            from p in used.Order(StringComparer.Ordinal)
            select $" xmlns:{p}=\"urn:dalbelor:tally:{p}\"");
        // Callers navigating from the root see PPWRAP above ENVELOPE whenever a stray prefix was
        // found.
        return prolog + $"<PPWRAP{attrs}>" + body + "</PPWRAP>";
    }

    /// <summary>
    /// The legal ranges of XML 1.0; surrogates and 0xFFFE/0xFFFF are excluded.
    /// </summary>
    private static bool IsLegalXmlChar(int c) =>
        c == 0x9 || c == 0xA || c == 0xD ||
        (c >= 0x20 && c <= 0xD7FF) ||
        (c >= 0xE000 && c <= 0xFFFD) ||
        (c >= 0x10000 && c <= 0x10FFFF);

    /// <summary>
    /// Any failure, including a caller cancellation, reads as false.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            await PostAsync("<ENVELOPE><HEADER><VERSION>1</VERSION></HEADER></ENVELOPE>", "ping", ct);
            return true;
        }
        catch { return false; }
    }
}
