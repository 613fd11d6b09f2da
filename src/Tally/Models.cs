/*
 * Sealed positional records carry bill, balance and voucher rows as immutable values with
 * value-based equality.
 */
namespace TallyConnector.Tally;

/// <summary>
/// Both dates are nullable, so a bill row can lack either date.
/// </summary>
public sealed record BillRow(string BillName, string LedgerName, DateOnly? BillDate, DateOnly? DueDate,
                             decimal OpeningAmount, decimal ClosingAmount, int CreditDays);

public sealed record LedgerBalanceRow(string Name, decimal Closing);

public sealed record StockBalanceRow(string Name, decimal ClosingQty, decimal ClosingRate, decimal ClosingValue);

public sealed record VoucherEntryRow(string LedgerName, decimal Amount);

/// <summary>
/// Callers may omit the last three arguments, which default to an empty description and zero
/// discount and direction.
/// </summary>
public sealed record VoucherItemRow(string ItemName, string Godown, decimal Qty, decimal Rate, string Unit, decimal Amount,
                                    string Description = "", decimal Discount = 0m, int Direction = 0);
