namespace TallyConnector;

/// <summary>Reported progress during a sync run.</summary>
/// <param name="Message">Human-readable status line.</param>
/// <param name="IsError">Whether this line should be treated as an error.</param>
public sealed record SyncProgress(string Message, bool IsError = false);

/// <summary>Outcome of syncing a single company.</summary>
/// <param name="Company">Company name.</param>
/// <param name="Ok">Whether the sync succeeded.</param>
/// <param name="Message">Summary or error message.</param>
/// <param name="Rows">Number of rows synced.</param>
public sealed record SyncResult(string Company, bool Ok, string Message, int Rows);
