/*
 * Sealed positional records that carry one ledger, stock item or stock group row each as plain
 * values, with record value equality and no behavior of their own.
 */
namespace TallyConnector.Tally;

/// <summary>
/// DutyHead is the only parameter with a default, so it must stay last, and callers may omit it to
/// get an empty string.
/// </summary>
public sealed record LedgerRow(
    string Name,
    string Parent,
    string PrimaryGroup,
    decimal OpeningBalance,
    decimal ClosingBalance,
    string Gstin,
    string Phone,
    string Email,
    string Address,
    string State,
    decimal CreditLimit,
    int CreditDays,
    bool IsBillWise,
    long AlterId,
    string DutyHead = "");

public sealed record StockRow(
    string Name,
    string Parent,
    string Category,
    string BaseUnit,
    decimal ClosingQty,
    decimal ClosingRate,
    decimal ClosingValue,
    decimal ReorderLevel,
    string HsnCode,
    decimal GstRate,
    long AlterId);

public sealed record StockGroupRow(
    string Name,
    string Parent,
    string HsnCode,
    decimal GstRate);
