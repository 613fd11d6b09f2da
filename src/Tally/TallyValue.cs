/*
 * Turns the text of Tally XML export elements into typed amounts, flags, dates, credit periods,
 * quantities with units, and rates. Every reader goes through Text, which takes the first named
 * child that exists, so callers can list alternative tag names. Missing text yields zero, false,
 * null or an empty unit rather than an exception.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TallyConnector.Tally;

/// <summary>
/// Laundering Tally's text: amounts arrive with Dr/Cr suffixes and thousands separators, dates in
/// yyyyMMdd or in Tally's own d-MMM-yy, quantities with the unit glued on.
/// </summary>
public static class TallyValue
{
    /// <summary>
    /// Date compares only the first three letters of a month name with these, and the index plus
    /// one is the month number.
    /// </summary>
    private static readonly string[] Months =
        { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

    /// <summary>
    /// The first child that exists wins even when its value is empty, so later names are then not
    /// tried.
    /// </summary>
    public static string Text(XElement node, params string[] names)
    {
        if (node is null) return string.Empty;
        foreach (var n in names)
        {
            var el = node.Element(n);
            if (el is not null) return el.Value.Trim();
        }
        return string.Empty;
    }

    public static decimal Num(XElement node, params string[] names)
    {
        var s = Text(node, names);
        if (s.Length == 0) return 0m;
        // decimal.Parse rejects both "10.5 Dr" and "65850 rs": take the leading number and weigh
        // any Cr suffix for its sign.
        var cleaned = Regex.Replace(s.Replace(",", ""), @"\s*(Dr|Cr)\.?\s*$", "", RegexOptions.IgnoreCase);
        // This takes the first number in the text: "1,250.50 Cr" becomes "1250.50" once the commas
        // and the suffix are gone.
        var m = Regex.Match(cleaned, @"-?\d*\.?\d+");
        if (!m.Success) return 0m;
        if (!decimal.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return 0m;
        // The Cr check reads the original text, so "1,250.50 Cr" gives -1250.50. A value that is
        // already negative keeps its sign, and Dr leaves the sign as parsed.
        if (v > 0 && Regex.IsMatch(s, @"\bCr\.?\s*$", RegexOptions.IgnoreCase)) v = -v;
        return Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Only the whole trimmed value yes, true or 1 counts, in any case; empty or "No" is false.
    /// </summary>
    public static bool Bool(XElement node, params string[] names) =>
        Regex.IsMatch(Text(node, names), @"^(yes|true|1)$", RegexOptions.IgnoreCase);

    // Tally's AMOUNT sign runs opposite to the stored one.
    public static decimal SignedAmount(XElement node)
    {
        var v = Num(node, "AMOUNT");
        // For example, AMOUNT "-500.00" comes back as 500.00.
        return v == 0 ? 0m : Math.Round(-v, 2, MidpointRounding.AwayFromZero);
    }

    public static DateOnly? Date(XElement node, params string[] names)
    {
        var s = Text(node, names);
        if (s.Length == 0) return null;
        // Years outside 1900 to 2200 and days past the month's length give null, so "20250231"
        // yields null rather than throwing.
        DateOnly? Make(string y, string m, string d)
        {
            int yi = int.Parse(y, CultureInfo.InvariantCulture), mi = int.Parse(m, CultureInfo.InvariantCulture), di = int.Parse(d, CultureInfo.InvariantCulture);
            if (yi is < 1900 or > 2200 || mi is < 1 or > 12 || di is < 1 or > 31) return null;
            if (di > DateTime.DaysInMonth(yi, mi)) return null;
            return new DateOnly(yi, mi, di);
        }
        // Bare yyyyMMdd is tried first, then a yyyy-MM-dd prefix (any trailing text is ignored),
        // then the day-month-year text.
        if (Regex.Match(s, @"^(\d{4})(\d{2})(\d{2})$") is { Success: true } direct)
            return Make(direct.Groups[1].Value, direct.Groups[2].Value, direct.Groups[3].Value);
        if (Regex.Match(s, @"^(\d{4})-(\d{2})-(\d{2})") is { Success: true } iso)
            return Make(iso.Groups[1].Value, iso.Groups[2].Value, iso.Groups[3].Value);
        // d-MMM-yy(yy), the month short or spelled out, with dashes or spaces between.
        if (Regex.Match(s, @"^(\d{1,2})[-\s]([A-Za-z]{3})[A-Za-z]*[-\s](\d{2,4})$") is { Success: true } t)
        {
            var mi = Array.IndexOf(Months, t.Groups[2].Value.ToLowerInvariant());
            if (mi >= 0)
            {
                var yr = t.Groups[3].Value;
                // Two-digit years are read as 2000 plus the number, so "13-Apr-25" gives 13 April
                // 2025. "13-April-2025" matches too, and an unknown month gives null.
                int year = yr.Length == 2 ? 2000 + int.Parse(yr, CultureInfo.InvariantCulture) : int.Parse(yr, CultureInfo.InvariantCulture);
                return Make(year.ToString(CultureInfo.InvariantCulture), (mi + 1).ToString(CultureInfo.InvariantCulture), t.Groups[1].Value);
            }
        }
        return null;
    }

    // "15 Days" -> 15, "2 Months" -> 60, "3 Weeks" -> 21.
    public static int CreditDays(XElement node, params string[] names)
    {
        var s = Text(node, names);
        if (s.Length == 0) return 0;
        var m = Regex.Match(s, @"\d+");
        if (!m.Success) return 0;
        int n = int.Parse(m.Value, CultureInfo.InvariantCulture);
        // Only the first number is used, and month is checked before week. Text with neither word
        // gives the bare number.
        if (Regex.IsMatch(s, @"month", RegexOptions.IgnoreCase)) return n * 30;
        if (Regex.IsMatch(s, @"week", RegexOptions.IgnoreCase)) return n * 7;
        return n;
    }

    // Tally stamps quantities as "10.000 PCS" and rates as "65850/PCS". The quantity column is
    // decimal, so the unit travels separately.
    public static (decimal Qty, string Unit) QtyUnit(XElement node, params string[] names)
    {
        var s = Text(node, names);
        if (s.Length == 0) return (0m, string.Empty);
        var m = Regex.Match(s.Replace(",", ""), @"-?\d*\.?\d+");
        var qty = m.Success && decimal.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var q)
            ? Math.Round(q, 3, MidpointRounding.AwayFromZero) : 0m;
        // The unit is whatever remains after digits, minus signs, dots, commas and whitespace are
        // removed. "10.000 PCS" gives "PCS", but "65850/PCS" would keep "/PCS".
        var unit = Regex.Replace(s, @"[-\d.,\s]", "").Trim();
        return (qty, unit);
    }

    public static decimal Rate(XElement node, params string[] names)
    {
        var s = Text(node, names);
        if (s.Length == 0) return 0m;
        var m = Regex.Match(s.Replace(",", ""), @"-?\d*\.?\d+");
        if (!m.Success) return 0m;
        if (!decimal.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return 0m;
        // The sign is dropped, so "-65850/PCS" yields 65850.00.
        return Math.Round(Math.Abs(v), 2, MidpointRounding.AwayFromZero);
    }
}
