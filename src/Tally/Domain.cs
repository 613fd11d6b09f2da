/*
 * Holds the data shapes captured from Tally for one company. VoucherRow carries a voucher together
 * with its entry and item lists. CompanySnapshot gathers the company's identity fields with row
 * lists of groups, ledgers, balances, stock, bills and vouchers. TallyRequestException is the one
 * error type TallyClient raises for HTTP failures, timeouts, errors Tally reports in its reply and
 * responses it cannot parse.
 */
namespace TallyConnector.Tally;

/// <summary>
/// One voucher, with its ledger entries and inventory lines.
/// </summary>
public sealed record VoucherRow(
    string Guid, string VoucherNumber, DateOnly Date, string VoucherType, string VoucherTypeParent,
    string PartyName, string Narration, string Reference, decimal Amount, bool IsInvoice, bool IsCancelled, long AlterId,
    List<VoucherEntryRow> Entries, List<VoucherItemRow> Items,
    // E-invoice details; absent values read as "".
    string Irn = "", string IrnAckNo = "", DateOnly? IrnAckDate = null,
    // E-way bill details.
    string EWayBillNo = "", DateOnly? EWayBillDate = null);

/// <summary>
/// Everything this connector knows about one company, captured in a single pass.
/// </summary>
public sealed class CompanySnapshot
{
    // The company's identity details joined with '|', so they can be compared as one value.
    [System.Text.Json.Serialization.JsonIgnore]
    public string Letterhead => string.Join("|", Address, Pincode, State, Gstin, Email, Phone);

    /// <summary>
    /// Like Letterhead, this flag is left out of JSON serialisation. Nothing in this class sets it,
    /// so its value comes only from outside.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool LetterheadChanged { get; set; }
    public string Company { get; set; } = string.Empty;
    public string CompanyGuid { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Pincode { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Gstin { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;

    public long MaxAlterId { get; set; }

    public bool IsFull { get; set; }
    public DateOnly? VouchersFrom { get; set; }
    public DateOnly? VouchersTo { get; set; }

    public List<GroupRow> Groups { get; set; } = new();
    public List<LedgerRow> Ledgers { get; set; } = new();
    public List<LedgerBalanceRow> LedgerBalances { get; set; } = new();
    public List<StockRow> StockItems { get; set; } = new();
    public List<StockBalanceRow> StockBalances { get; set; } = new();
    public List<BillRow> Bills { get; set; } = new();
    public List<VoucherRow> Vouchers { get; set; } = new();

    /// <summary>
    /// Adds up all seven row lists. Identity fields and flags are not counted, so a snapshot
    /// holding only company details gives 0.
    /// </summary>
    public int TotalRows =>
        Groups.Count + Ledgers.Count + LedgerBalances.Count
        + StockItems.Count + StockBalances.Count + Bills.Count + Vouchers.Count;

    // Short summary of the non-empty row counts.
    public string Describe()
    {
        var parts = new List<string>();
        // Skips zero counts and formats the rest with group separators for the current culture, eg
        // 1234 vouchers becomes "1,234 vouchers" under en-US.
        void Add(int n, string what) { if (n > 0) parts.Add($"{n:N0} {what}"); }
        Add(Groups.Count, "groups");
        Add(Ledgers.Count, "ledgers");
        Add(LedgerBalances.Count, "balances");
        Add(StockItems.Count, "items");
        Add(StockBalances.Count, "stock closings");
        Add(Bills.Count, "bills");
        Add(Vouchers.Count, "vouchers");
        // Returns "nothing new" rather than an empty string when every list is empty.
        return parts.Count > 0 ? string.Join(", ", parts) : "nothing new";
    }
}

public sealed class TallyRequestException : Exception
{
    public TallyRequestException(string message) : base(message) { }
}
