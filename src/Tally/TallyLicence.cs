using System.Xml.Linq;

namespace TallyConnector.Tally;

/// <summary>
/// Tally's licence identity/edition, read through the <c>$$LicenseInfo</c> method fields.
/// The assessment is plain signal; feature gating stays a caller decision.
/// Probes on the reserved name <c>PPLicenceProbe</c>.
/// </summary>
public sealed record TallyLicence(
    string SerialNumber,
    bool IsEducational,
    bool IsSilver,
    bool IsGold,
    string AdminEmail)
{
    private const string Report = "PPLicenceProbe";

    /// <summary>
    /// Each Field is the $$LicenseInfo member that is read, and each Tag is the XML element that
    /// ReadAsync looks for in the reply.
    /// </summary>
    private static readonly (string Field, string Tag)[] Members =
    [
        ("SerialNumber", "PPSERIAL"),
        ("IsEducationalMode", "PPEDU"),
        ("IsSilver", "PPSILVER"),
        ("IsGold", "PPGOLD"),
        ("AdminEmailId", "PPADMINMAIL")
    ];

    /// <summary>Tally display name of the licensed edition.</summary>
    public string Edition => IsEducational ? "Educational"
                           : IsGold ? "Gold"
                           : IsSilver ? "Silver"
                           : "Unlicensed";

    /// <summary>Serial usable as a TDL SET value, or <c>null</c> when the install is
    /// Educational or the serial is blank or all zeros.
    /// Bind on <see cref="IsEducational"/> instead when this is null.</summary>
    public string BindableSerial =>
        !IsEducational && SerialNumber.Trim() is { Length: > 0 } s && s.Trim('0') is { Length: > 0 }
            ? s : null;

    /// <summary>
    /// Only "Yes", in any case, counts as true; "No", blanks and anything else give false.
    /// </summary>
    internal static bool YesNo(string v) =>
        v.Equals("Yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>Builds the licence probe request; SVCURRENTCOMPANY only when given.</summary>
    public static string BuildRequest(string company = null)
    {
        // Field names get an "F" prefix, and each field is defined below with the same prefixed
        // name, so the LINE list and the FIELD definitions must stay in step with Members.
        string fields = string.Join(",", Members.Select(m => "F" + m.Field));
        string defs = string.Concat(Members.Select(m =>
            $"<FIELD NAME=\"F{m.Field}\"><SET>$$LicenseInfo:{m.Field}</SET>" +
            $"<TYPE>String</TYPE><XMLTAG>{m.Tag}</XMLTAG></FIELD>"));
        // Company names lose '&', '<' and '>' rather than being escaped, so the element stays
        // well-formed XML; a blank or whitespace name sends no SVCURRENTCOMPANY at all.
        string scc = string.IsNullOrWhiteSpace(company) ? string.Empty
            : "<SVCURRENTCOMPANY>" + new string(company.Where(c => c is not ('&' or '<' or '>')).ToArray()) + "</SVCURRENTCOMPANY>";
        return $"<ENVELOPE>\n  <HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Data</TYPE><ID>{Report}</ID></HEADER>\n  <BODY><DESC>\n    <STATICVARIABLES>{scc}<SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>\n    <TDL><TDLMESSAGE>\n      <REPORT NAME=\"{Report}\"><FORMS>{Report}</FORMS></REPORT>\n      <FORM NAME=\"{Report}\"><PARTS>{Report}</PARTS><XMLTAG>PPLICENCE</XMLTAG></FORM>\n      <PART NAME=\"{Report}\"><LINES>{Report}</LINES><SCROLLED>Vertical</SCROLLED><XMLTAG>PPROW</XMLTAG></PART>\n      <LINE NAME=\"{Report}\"><FIELDS>{fields}</FIELDS><XMLTAG>PPITEM</XMLTAG></LINE>\n      {defs}\n    </TDLMESSAGE></TDL>\n  </DESC></BODY>\n</ENVELOPE>";
    }

    /// <summary>Probes Tally's licence identity; <c>null</c> when Tally is down,
    /// refuses the probe report, or answers without a readable licence.</summary>
    public static async Task<TallyLicence> ReadAsync(
        TallyClient tally, string company = null, CancellationToken ct = default)
    {
        XDocument doc;
        // Only TallyRequestException is turned into null; cancellation and other exceptions reach
        // the caller.
        try { doc = await tally.PostAsync(BuildRequest(company), "licence", ct); }
        catch (TallyRequestException) { return null; }

        // The row is taken from PPITEM first and PPROW only as a fallback, so field tags found
        // directly under the part still count as an answer.
        var row = doc.Descendants("PPITEM").FirstOrDefault()
               ?? doc.Descendants("PPROW").FirstOrDefault();
        if (row is null) return null;

        // A missing tag reads as empty, and an empty flag reads as false through YesNo.
        string T(string tag) => row.Element(tag)?.Value.Trim() ?? string.Empty;
        var licence = new TallyLicence(T("PPSERIAL"), YesNo(T("PPEDU")),
                                       YesNo(T("PPSILVER")), YesNo(T("PPGOLD")),
                                       T("PPADMINMAIL"));
        // a blank serial together with a blank Educational flag is not a licence answer
        if (licence.SerialNumber.Length == 0 && T("PPEDU").Length == 0) return null;
        return licence;
    }
}
