using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TallyConnector.Relay;

/// <summary>
/// A sign-in: the tenant's Tally serial number, email and activation key, with the licence's
/// expiry and the contact lines shown when it has run out.
/// </summary>
public sealed class CustomerLogin
{
    public string Serial { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>A flavour naming a trial marks the free month of the whole module.</summary>
    [JsonIgnore] public bool IsTrial => Flavour.Contains("trial", StringComparison.OrdinalIgnoreCase);
    public string Flavour { get; set; } = string.Empty;

    /// <summary>End of the licence's term (yyyy-MM-dd).</summary>
    public string? ExpiresOn { get; set; }
    /// <summary>
    /// The comparison is ordinal on yyyy-MM-dd text, so it only holds while ExpiresOn keeps that
    /// format; the expiry day itself still counts as valid.
    /// </summary>
    [JsonIgnore] public bool ExpiredToday =>
        ExpiresOn is not null && string.CompareOrdinal(
            DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ExpiresOn) > 0;
    // The person at the desk.
    public string UserName { get; set; } = string.Empty;
    public string UserPhone { get; set; } = string.Empty;
    // Protected under the Windows account; the JSON never carries it in the clear.
    public string KeyProtected { get; set; } = string.Empty;
    /// <summary>
    /// Read on each access, so IsComplete unprotects the key every time it is evaluated.
    /// </summary>
    [JsonIgnore] public string Key => Licensing.Unprotect(KeyProtected);
    public bool KeySent { get; set; }
    public string KeySentTo { get; set; } = string.Empty;
    // Contact lines printed under the expiry notice.
    public string SupportPhone { get; set; } = string.Empty;
    public string SupportEmail { get; set; } = string.Empty;
    public string? MailError { get; set; }

    public DateTime CheckedAt { get; set; }

    public int LoginCount { get; set; }

    [JsonIgnore] public bool IsComplete => Serial.Length > 0 && Email.Length > 0 && Key.Length > 0;

    [JsonIgnore] public string Summary =>
        string.Join(" · ", new[]
        {
            Email,
            Flavour.Length > 0 && !IsTrial ? Flavour : null,
            ExpiresOn is null ? "no expiry date"
                : IsTrial ? "Free month ends on " + Friendly(ExpiresOn)
                : "Validity expires on " + Friendly(ExpiresOn),
        }.Where(x => x is not null));

    // The trial's free-month wording, or the expiry date of a purchased key; empty without an
    // expiry date.
    [JsonIgnore] public string ValidityLine => ExpiresOn is null ? string.Empty
        : IsTrial
            ? $"Your free month runs till {Friendly(ExpiresOn)}, with nothing held back. " +
              "After that PrimePlus is bought a year at a time, at www.primeplus-store.example/primeplus."
            : $"Validity expires on {Friendly(ExpiresOn)}.";

    [JsonIgnore] public string KeyNote =>
        "Phones register with the same activation key, together with the Tally serial number and this email." +
        (KeySentTo.Length > 0 ? " It was emailed to " + KeySentTo + "." : string.Empty);

    /// <summary>
    /// With no expiry date stored, today's date stands in for the end date in the notice.
    /// </summary>
    [JsonIgnore] public string ExpiredMessage => string.Concat(
        IsTrial ? $"Your free month of PrimePlus for Tally serial {Serial} ended on {Friendly(ExpiresOn ?? Today)}. " +
                     "Buy a year at www.primeplus-store.example/primeplus, or connect with us on our phone number or email."
                : $"Your PrimePlus subscription for Tally serial {Serial} ended on {Friendly(ExpiresOn ?? Today)}. " +
                     "Connect with us on our phone number or email to renew.",
        Contact);

    private static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    [JsonIgnore] public string Contact => SupportPhone.Length > 0 || SupportEmail.Length > 0
        ? "\n\nPhone " + SupportPhone + "   Email " + SupportEmail : string.Empty;

    /// <summary>
    /// Text that is not yyyy-MM-dd is returned unchanged rather than throwing.
    /// </summary>
    public static string Friendly(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d MMMM yyyy", CultureInfo.InvariantCulture) : iso;

    /// <summary>
    /// Only the ASCII digits 0-9 are kept, so "+91 98-76" becomes "919876".
    /// </summary>
    public static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
}
