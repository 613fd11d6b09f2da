using System.Text.Json;
using System.Text.Json.Serialization;
using TallyConnector.Relay;

namespace TallyConnector;

/// <summary>
/// The settings kept in connector.json beside the exe: where Tally and the relay are, the PC's
/// identity and login, the chosen companies, and what each pass remembers for the next.
/// </summary>
public sealed class Config
{
    const string DefaultRelayUrl = "https://relay.dalbelor.example";

    static readonly object SaveLock = new();

    static readonly JsonSerializerOptions Options =
        new() { WriteIndented = true, Converters = { new DateOnlyConverter() } };

    /// <summary>The exe's own folder; everything the connector keeps lives here.</summary>
    public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;
    public static string FilePath => Path.Combine(BaseDirectory, "connector.json");
    public static string StorePath => Path.Combine(BaseDirectory, "books.db");
    public static string LogDirectory => Path.Combine(BaseDirectory, "logs");

    public string TallyUrl { get; set; } = "http://localhost:9000";

    /// <summary>The relay address written in connector.json, if any; null means the DalbeLor server.</summary>
    [JsonPropertyName("RelayUrl")]
    public string? RelayUrlInFile { get; set; }

    [JsonIgnore] public string RelayUrl => RelayUrlInFile is { Length: > 0 } url ? url : DefaultRelayUrl;

    public int RequestTimeoutSeconds { get; set; } = 60;
    public int SyncMinutes { get; set; } = 15;
    public int WatchSeconds { get; set; } = 20;
    public int LiveRefreshSeconds { get; set; } = 60;
    public int VoucherWindowDays { get; set; } = 7;
    public DateOnly? HistoryFrom { get; set; }
    public bool FlipLedgerSign { get; set; }
    public bool FlipStockSign { get; set; }
    public bool FlipBillSign { get; set; }

    /// <summary>The office secret: this PC's identity towards the relay, made once.</summary>
    public string OfficeSecret { get; set; } = string.Empty;
    [JsonIgnore] public bool IsSetUp => OfficeSecret.Length > 0;
    [JsonIgnore] public string OfficeId => IsSetUp ? Secrets.OfficeIdOf(OfficeSecret) : string.Empty;

    public CustomerLogin? Login { get; set; }

    public List<string> Companies { get; set; } = new();

    // What each pass remembers per company, so the next one can read only what changed.
    public Dictionary<string, string> LetterheadSent { get; set; } = new();
    public Dictionary<string, Dictionary<string, decimal>> LastClosing { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> LastStockClosing { get; set; } = new();
    public Dictionary<string, int> MasterRules { get; set; } = new();
    public Dictionary<string, long> LastAlterId { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> GroupParents { get; set; } = new();
    public Dictionary<string, string> CompanyGstin { get; set; } = new();

    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximised { get; set; }

    public void EnsureSetUp()
    {
        if (!IsSetUp) OfficeSecret = Secrets.NewSecret();
    }

    /// <summary>A missing or unreadable file gives the defaults, so the program still starts.</summary>
    public static Config Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath), Options) ?? new Config();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            App.Log("connector.json could not be read, starting from the defaults: " + ex.Message);
        }
        return new Config();
    }

    public void Save()
    {
        // The sync engine saves from a background thread while the window saves from its own.
        lock (SaveLock) File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
    }
}
