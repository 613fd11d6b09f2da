namespace TallyConnector.Tally;

/// <summary>A Tally company with its books-from date and registration metadata.</summary>
public sealed record CompanyRow(
    string Name,
    string Guid,
    DateOnly? BooksFrom,
    string Gstin,
    string Address,
    string State,
    string Pincode = "",
    string Email = "");

/// <summary>Registration details of a company.</summary>
public sealed record CompanyDetails(
    string Address,
    string Pincode,
    string State,
    string Gstin,
    string Email,
    string Phone)
{
    /// <summary>
    /// Shared instance with every field empty, for companies whose details are unavailable; records
    /// compare by value, so any all-empty instance equals it.
    /// </summary>
    public static readonly CompanyDetails Empty = new("", "", "", "", "", "");
}

/// <summary>Counts of masters and vouchers held for a company.</summary>
public sealed record CompanyCounters(long Masters, long Vouchers);
