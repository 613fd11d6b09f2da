namespace TallyConnector.Tally;

/// <summary>One Tally accounting group.</summary>
public sealed record GroupRow(
    string Name,
    string Parent,
    string ReservedName,
    bool IsRevenue,
    bool IsDeemedPositive,
    decimal OpeningBalance,
    decimal ClosingBalance,
    long AlterId)
{
    /// <summary>Primary group this group falls under; empty until set.</summary>
    public string PrimaryGroup { get; set; } = string.Empty;
}
