/*
 * Runs the connector's single window, which shows whether Tally and the relay are reachable, which
 * login this PC holds, and which phone entries are waiting. It lets the operator accept or reject
 * those entries, and two timers drive the background work. The sync timer rechecks the login once
 * a day and runs a full sync through the engine. The watch timer rebuilds the entry list from the
 * local store, posts online-made entries that have waited long enough, and then asks the engine
 * for changes in Tally. An entry goes from the store into the list, then into the detail column
 * with its sales plan, then through Accept, Reject or auto-post into the engine's posting call,
 * and back to the store as decided. Shared flags keep this in order: _locked halts serving,
 * _posting blocks double posts, _detailToken discards stale plan answers, and a user close only
 * hides the window to the tray.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using TallyConnector.Relay;
using TallyConnector.Tally;

namespace TallyConnector;

/// <summary>
/// The one screen the customer looks at: is Tally there, is the relay reachable, who is logged in on this PC, how
/// long it is valid, what the phones have sent, and buttons to sync and to decide on those entries.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// The palette for the white and light-grey surfaces: Ink is the default text, Muted is for
    /// keys and quiet values, and Good, Bad and Warn colour the status values, the decision buttons
    /// and the Decision row.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(28, 32, 38);
    private static readonly Color Navy = Color.FromArgb(22, 51, 94);
    private static readonly Color Muted = Color.FromArgb(104, 112, 124);
    private static readonly Color Good = Color.FromArgb(22, 124, 72);
    private static readonly Color Bad = Color.FromArgb(176, 42, 42);
    private static readonly Color Warn = Color.FromArgb(166, 108, 16);
    private static readonly Color Surface = Color.FromArgb(247, 248, 250);

    // On the dark navy of the header
    private static readonly Color NavyGood = Color.FromArgb(155, 227, 188);
    private static readonly Color NavyBad = Color.FromArgb(255, 180, 172);
    private static readonly Color NavyWarn = Color.FromArgb(255, 217, 138);
    private static readonly Color NavyMuted = Color.FromArgb(188, 206, 232);

    /// <summary>
    /// One Config object is handed to the engine, the relay link and the phone service, and this
    /// form saves it in place when ticked companies, the login or the window size change.
    /// </summary>
    private readonly Config _config;
    private readonly Store _store;
    private readonly SyncEngine _engine;
    private readonly RelayLink _link;
    /// <summary>
    /// Set by Lock and cleared by Unlock. While it is set, both timers are off, Sync and the
    /// decision buttons are disabled, auto-posting and plan fetches are skipped, and the relay link
    /// is stopped.
    /// </summary>
    private bool _locked;

    /// <summary>Whether "Show decided" has been pressed; it resets with each run of the program.</summary>
    private bool _withDecided;

    /// <summary>The invoice the right-hand column has worked out, or still is.</summary>
    private SalesPlan? _plan;

    /// <summary>An entry made online goes into Tally this many seconds after it arrives, if nobody has accepted it.</summary>
    private const int AutoPostSeconds = 60;
    /// <summary>
    /// Re-entry guard for AutoPostDueAsync. The watch timer keeps ticking while a post is awaited,
    /// and without this flag a second tick could start another pass over the same due entries.
    /// </summary>
    private bool _autoPosting;

    /// <summary>The phone entry the right-hand column is describing; sits beside <see cref="_detailEntry"/>.</summary>
    private Store.PhoneEntryRow? _detailRow;

    /// <summary>What the right-hand column describes, so the decision acts on exactly this.</summary>
    private PhoneEntry? _detailEntry;

    /// <summary>Set while the list is being rebuilt, so the selection changes that causes are not taken as a new choice.</summary>
    private bool _refilling;

    /// <summary>
    /// Bumped on every ShowDetail. FetchPlanAsync keeps the value it started with and throws its
    /// answer away if the counter has moved on, so a slow reply from Tally cannot paint over a
    /// later selection.
    /// </summary>
    private int _detailToken;
    /// <summary>
    /// Set only by the tray menu's Quit, so that OnFormClosing lets a user close go through instead
    /// of hiding the window.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// Ensures the "still running" balloon is shown only the first time the window goes to the tray
    /// in each run.
    /// </summary>
    private bool _toldAboutTray;
    private readonly bool _startHidden;
    /// <summary>
    /// Re-entry guard for WatchTickAsync, so overlapping watch ticks do not query Tally at the same
    /// time.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Non-null exactly while SyncAsync is running. WatchTickAsync, a second sync and OnFormClosing
    /// all check it.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Local time (DateTime.Now) of the last successful sync or watch update, and null until one
    /// happens. Ago measures against the same local clock.
    /// </summary>
    private DateTime? _lastSyncAt;
    /// <summary>
    /// The status values start as "checking…" in Muted from their factories and are later written
    /// through Set, which can be called from any thread.
    /// </summary>
    private readonly Label _tallyValue = PillValue();
    private readonly Label _licenceValue = Value();
    private readonly Label _expiryValue = Value();
    private readonly Label _relayValue = PillValue();
    private readonly Label _syncValue = PillValue();
    private readonly Label _loginValue = Value();
    private readonly Label _nameValue = Value();
    private readonly Label _phoneValue = Value();
    private readonly Button _loginButton = new();
    private readonly Button _openLogs = new();

    /// <summary>The last time the login was checked with the server; it is checked again once a day.</summary>
    private DateTime _loginCheckedAt = DateTime.MinValue;

    /// <summary>How many phones this PC has registered. Shown beside the Phones heading.</summary>
    private readonly Label _pairedCount = new();
    /// <summary>
    /// The middle list. The Tag of each item holds the store id of its phone entry, and ShowDetail
    /// and DecideEntryAsync read that id.
    /// </summary>
    private readonly ListView _entries = new();
    private readonly Label _entriesCount = new();
    private readonly Button _acceptEntry = new();
    private readonly Button _rejectEntry = new();
    private readonly Button _showDecided = new();

    /// <summary>-1 forces a redraw of the list on the next refresh.</summary>
    private long _entriesSeen = -1;

    private readonly Label _detailTitle = new();
    private readonly Label _detailSub = new();
    private readonly TableLayoutPanel _detailGrid = new();
    private readonly Label _detailFlag = new();
    private readonly Label _detailItemsHead = new();
    private readonly ListView _detailItems = new();
    private readonly Label _detailEmpty = new();
    private readonly Label _detailNote = new();
    /// <summary>
    /// Ids of pending entries already seen this run, so AnnounceArrivals reports each entry only
    /// once. The set only grows until the program exits.
    /// </summary>
    private readonly HashSet<string> _entriesKnown = new();
    /// <summary>
    /// True until the first rebuild of the list, so entries already waiting at start-up are not
    /// announced as new arrivals.
    /// </summary>
    private bool _entriesFirstLook = true;

    /// <summary>Entries being posted right now, so a manual Accept cannot put the same sale into Tally twice.</summary>
    private readonly HashSet<string> _posting = new(StringComparer.Ordinal);

    /// <summary>
    /// What the right-hand column knows about asking Tally: empty, 'asking' while a fetch is in flight, or the
    /// reason the last fetch failed.
    /// </summary>
    private string _planState = string.Empty;

    /// <summary>
    /// The ticked state mirrors _config.Companies: OnCompanyChecked writes each click back to the
    /// config, and LoadCompaniesAsync ticks the names the config already holds.
    /// </summary>
    private readonly CheckedListBox _companies = new();
    private readonly Button _refreshCompanies = new();

    private readonly Button _testButton = new();
    private readonly Button _syncButton = new();

    private readonly TextBox _log = new();
    private readonly NotifyIcon _tray = new();

    /// <summary>
    /// _timer runs the full sync every SyncMinutes, and _watch runs the cheap local refresh, the
    /// auto-post and the change check every WatchSeconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly System.Windows.Forms.Timer _watch = new();

    /// <summary>
    /// The constructor only builds the panes and wires the timers, the tray and the handlers. Tally
    /// and the relay are not contacted until the Shown handler runs.
    /// </summary>
    public MainForm(Config config, bool startHidden = false)
    {
        _config = config;
        _startHidden = startHidden;
        // The store is shared: the engine and the phone service get the same instance, so entries
        // the phones write appear in this form's list.
        _store = new Store(Config.StorePath);
        _engine = new SyncEngine(config, _store);
        _link = new RelayLink(config, new PhoneService(config, _store, _engine));
        // The link can raise this event from its own thread, so ShowRelayState writes its labels
        // through Set, and Set marshals the call back onto the form's thread.
        _link.StateChanged += ShowRelayState;

        Text = "PrimePlus Tally Connector " + App.Version;
        AutoScaleMode = AutoScaleMode.Dpi; // a 125% or 150% Windows is not 96
        AutoScaleDimensions = new SizeF(96f, 96f);
        MinimumSize = new Size(1080, 680);
        Size = new Size(1244, 698);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Program.AppIcon;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10.5f);
        ForeColor = Ink;

        // Docked controls that are added later are laid out first. The header, added last, takes
        // the full top width, the sidebar takes the left below it, the detail pane takes the
        // right, and the entries pane fills the middle.
        Controls.Add(BuildEntriesPane());
        Controls.Add(BuildDetailPane());
        Controls.Add(BuildSidebar());
        Controls.Add(BuildHeader());

        // A SyncMinutes of zero or less becomes one minute. For example, 15 gives 15 × 60 × 1000 =
        // 900000 ms.
        _timer.Interval = Math.Max(1, _config.SyncMinutes) * 60 * 1000;
        // On each tick an expired login locks the window before anything else runs. After that the
        // daily recheck is started without being awaited, and then the automatic sync runs, which
        // stays silent when it has nothing to do.
        _timer.Tick += async (_, _) =>
        {
            var login = _config.Login;
            if (login != null && login.ExpiredToday)
            {
                Lock(login.ExpiredMessage); // it lapsed while this window was still open
                return;
            }
            // _loginCheckedAt is set by every recheck and successful login, so this fires at most
            // about once per 24 hours of open window.
            if (DateTime.UtcNow - _loginCheckedAt > TimeSpan.FromHours(24))
            {
                _ = RecheckLoginAsync(); // the server may have disabled it
            }

            await SyncAsync(automatic: true);
        };

        // A WatchSeconds of zero still produces a valid 1000 ms interval, but the timer is only
        // enabled when WatchSeconds is above zero.
        _watch.Interval = Math.Max(1, _config.WatchSeconds) * 1000;
        _watch.Tick += async (_, _) =>
        {
            // The entry list is this PC's own data, so it is looked at locally rather than by asking Tally:
            // a phone's entry appears within about one watch interval whether or not anyone is at this window.
            RefreshEntries();
            await AutoPostDueAsync();
            await WatchTickAsync();
        };

        BuildTray();
        // Minimising, like closing, sends the window to the tray instead of the taskbar.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
            {
                HideToTray();
            }
        };

        // Start-up order: hide if asked to, make sure there is a login, show it, start the relay,
        // look at Tally, enable the timers, then recheck the login with the server.
        Shown += async (_, _) =>
        {
            if (_startHidden)
            {
                HideToTray(); // the sign-in after a reboot: already out of the way, nothing for the operator to move
            }

            var login = _config.Login;
            // If there is no saved login, or it is incomplete, the login dialog opens. If the
            // operator cancels it, the window locks, and FirstLookAsync still runs so the Tally
            // and licence status are shown.
            if (login == null || !login.IsComplete)
            {
                if (!ShowLoginDialog())
                {
                    Lock("Not logged in. Press Log in; no phone is served until this PC has logged in.");
                    await FirstLookAsync();
                    return;
                }
            }

            ShowLoginState();

            // The connection first: a phone should be able to pair the same minute the window opens, not after
            // the Tally sweep below has waited on its timeouts.
            if (_config.IsSetUp)
            {
                _link.Start();
            }

            await FirstLookAsync();
            // FirstLookAsync can lock the window when Tally's serial does not match the login's
            // serial. In that case the timers stay off.
            if (!_locked)
            {
                _timer.Enabled = true;
                _watch.Enabled = _config.WatchSeconds > 0;
            }

            await RecheckLoginAsync(); // the server may have disabled this login since it was saved
        };
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Put this into the tray rather than the taskbar: the phones are served by this process, and a stray click
    /// must not be able to turn them off.
    /// </summary>
    private void BuildTray()
    {
        // The tray icon is set here, before anything can call UpdateTrayText. UpdateTrayText
        // treats a null icon as still being inside the constructor.
        _tray.Icon = Program.AppIcon ?? SystemIcons.Application;
        _tray.Text = "PrimePlus Tally Connector";
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => ShowWindow();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open PrimePlus", null, (_, _) => ShowWindow());
        menu.Items.Add("Sync now", null, async (_, _) =>
        {
            ShowWindow();
            await SyncAsync(false);
        });
        menu.Items.Add(new ToolStripSeparator());
        // _quitting is raised before Close so that OnFormClosing does not turn this close into a
        // hide.
        menu.Items.Add("Quit - stop serving the phones", null, (_, _) =>
        {
            _quitting = true;
            Close();
        });
        _tray.ContextMenuStrip = menu;
    }

    private void HideToTray()
    {
        // This returns early only when the window is already hidden in the normal or maximised
        // state. A minimised window always passes, and hiding an already hidden form changes
        // nothing.
        if (!Visible && WindowState != FormWindowState.Minimized)
        {
            return; // already tidied away; this runs again on every resize
        }

        Hide(); // out of the taskbar as well as off the screen
        if (_toldAboutTray)
        {
            return;
        }

        _toldAboutTray = true;
        // The balloon stays for 6000 ms. Because of _toldAboutTray, it appears at most once per
        // run however often the window is hidden.
        _tray.ShowBalloonTip(6000, "PrimePlus is still running",
            "The phones are served while this icon is here. Double-click it to open the window again, or right-click and Quit to stop.",
            ToolTipIcon.Info);
    }

    private void ShowWindow()
    {
        // Show puts the window back in the taskbar. A minimised window is restored to normal, and
        // BringToFront with Activate puts it in front of other windows with focus.
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        BringToFront();
        Activate();
    }

    /// <summary>What this connector is set to do, in one line a person can read at a glance.</summary>
    private void UpdateTrayText()
    {
        if (_tray.Icon == null)
        {
            return; // still inside the constructor
        }

        // Examples: no ticked companies gives "no company chosen", exactly one gives that
        // company's name, and three gives "3 companies".
        var looking = _config.Companies.Count switch
        {
            0 => "no company chosen",
            1 => _config.Companies[0],
            _ => $"{_config.Companies.Count} companies",
        };
        // The status is the lock first, then the relay state. Only a connected relay shows the
        // last-sync age, as "not yet" until a sync has happened.
        var status = _locked ? "not serving - log in first"
            : _link.State == RelayState.Connected ? "serving - last sync " + (_lastSyncAt == null ? "not yet" : Ago(_lastSyncAt.Value))
            : "not connected";

        // The tooltip is kept to 63 characters
        var text = "PrimePlus - " + looking + " - " + status;
        // A 70-character text keeps only its first 63 characters through the range slice. Text of
        // 63 characters or fewer is used as it is.
        _tray.Text = text.Length <= 63 ? text : text[..63];
    }

    /// <summary>
    /// Restores the size kept by OnFormClosing. A maximised window is restored as maximised.
    /// Otherwise the saved size is clamped to the screen's working area, so 1600×1000 on a 1366×728
    /// area becomes 1366×728, and then the window is centred.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (_config.WindowMaximised)
        {
            WindowState = FormWindowState.Maximized;
            return;
        }

        // A size below the minimum means none was kept, so the default size stands.
        if (_config.WindowWidth < MinimumSize.Width || _config.WindowHeight < MinimumSize.Height)
        {
            return;
        }

        var area = Screen.FromControl(this).WorkingArea;
        Size = new Size(Math.Min(_config.WindowWidth, area.Width), Math.Min(_config.WindowHeight, area.Height));
        CenterToScreen();
    }

    /// <summary>
    /// Each call builds a new label with its own bold font. Callers such as BuildHeader and
    /// BuildSidebar restyle some of these labels after they are created.
    /// </summary>
    private static Label Value() => new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
        Text = "checking…",
        ForeColor = Muted,
    };

    /// <summary>A status value for the header's pill; sized to what it says, unlike <see cref="Value"/>.</summary>
    private static Label PillValue() => new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
        Text = "checking…",
        ForeColor = Muted,
        Margin = new Padding(0),
    };

    /// <summary>
    /// A bold section heading that sizes itself. Most callers then turn AutoSize off and dock it to
    /// fill a fixed-height panel.
    /// </summary>
    private static Label Heading(string text) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        AutoSize = true,
    };

    /// <summary>
    /// AutoSize starts off, so a caller must dock the label or turn AutoSize on. BuildEntriesPane
    /// does both for its note.
    /// </summary>
    private static Label Small(string text) => new()
    {
        Text = text,
        ForeColor = Muted,
        Font = new Font("Segoe UI", 9f),
        AutoSize = false,
    };

    /// <summary>A hairline that belongs to one edge of one panel.</summary>
    private static Panel Rule(DockStyle side) => new() { Dock = side, Height = 1, Width = 1, BackColor = Color.FromArgb(214, 218, 224) };

    /// <summary>One piece of the status strip.</summary>
    private static Control Pill(string key, Label value)
    {
        // The panel grows and shrinks with its content and never wraps, so the key and the value
        // stay side by side on a light-blue chip.
        var pill = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.FromArgb(232, 237, 245),
            Padding = new Padding(10, 4, 10, 4),
            Margin = new Padding(0, 0, 8, 0),
        };
        pill.Controls.Add(new Label
        {
            Text = key,
            AutoSize = true,
            ForeColor = Muted,
            Margin = new Padding(0, 1, 6, 0),
        });
        pill.Controls.Add(value);
        return pill;
    }

    private Control BuildHeader()
    {
        // The width is taken from the form's client width at construction time. Docking to the top
        // then keeps it stretched across the window.
        var header = new Panel { Dock = DockStyle.Top, BackColor = Navy, Width = ClientSize.Width };

        var title = new Label
        {
            Text = "PrimePlus",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 19f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(20, 12),
        };
        // PreferredHeight gives the title's height before any layout has run, so the subtitle can
        // be placed 2 px under it at construction time.
        var sub = new Label
        {
            Text = "Tally connector  ·  Obrolia Soft and Company",
            ForeColor = NavyMuted,
            AutoSize = true,
            Location = new Point(23, title.Top + title.PreferredHeight + 2),
        };

        // Three lines inside the header: the licence, the login, and when it ends.
        var licences = new TableLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 460,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 10, 20, 8),
        };
        // One full-width column and three fixed rows of 23 px, filled in the order licence, login,
        // expiry.
        licences.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var r = 0; r < 3; r++)
        {
            licences.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
        }

        // These three labels came from Value() as left-aligned muted text. Here they are restyled
        // right-aligned in NavyMuted, with an ellipsis, to sit on the navy header.
        foreach (var label in new[] { _licenceValue, _expiryValue, _loginValue })
        {
            label.AutoSize = false;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleRight;
            label.AutoEllipsis = true;
            label.ForeColor = NavyMuted;
        }

        _loginValue.Text = "not logged in";

        licences.Controls.Add(_licenceValue, 0, 0);
        licences.Controls.Add(_loginValue, 0, 1);
        licences.Controls.Add(_expiryValue, 0, 2);

        // The header is tall enough for the title, the subtitle and 14 px below them, but never
        // shorter than 89 px, which still leaves room for the three 23 px rows.
        header.Height = Math.Max(sub.Top + sub.PreferredHeight + 14, 89);
        header.Controls.Add(title);
        header.Controls.Add(sub);
        header.Controls.Add(licences);
        return header;
    }

    private Control BuildSidebar()
    {
        // The muted key label in the left column of the Name and Phone table.
        Label Key(string text) => new()
        {
            Text = text, AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 4, 10, 2),
        };

        var sidebar = new Panel { Dock = DockStyle.Left, Width = 330, BackColor = Surface };

        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Padding = new Padding(14, 12, 14, 12),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        var identity = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Width = 301, // the sidebar's client width less its 14px padding on both sides
            Margin = new Padding(0),
        };
        identity.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // These labels size themselves and are capped at 231 px wide, so a long name wraps inside
        // the table.
        foreach (var label in new[] { _nameValue, _phoneValue })
        {
            label.AutoSize = true;
            label.Dock = DockStyle.None;
            label.MaximumSize = new Size(231, 0); // a long name wraps rather than running under the button
            label.Margin = new Padding(0, 4, 0, 2);
        }

        _nameValue.Text = "—";
        _phoneValue.Text = "—";
        identity.Controls.Add(Key("Name"), 0, 0);
        identity.Controls.Add(_nameValue, 1, 0);
        identity.Controls.Add(Key("Phone"), 0, 1);
        identity.Controls.Add(_phoneValue, 1, 1);

        _loginButton.Text = "Change login";
        _loginButton.Size = new Size(140, 30);
        _loginButton.Margin = new Padding(0, 10, 0, 0);
        _loginButton.FlatStyle = FlatStyle.System;
        // The dialog's result is not needed here: on success ShowLoginDialog itself updates the
        // labels, unlocks the window and announces the login to the link.
        _loginButton.Click += (_, _) => ShowLoginDialog();

        header.Controls.Add(identity);
        header.Controls.Add(_loginButton);

        // A fixed 196 px log box at the bottom of the sidebar, shown in a monospaced font.
        var log = new Panel { Dock = DockStyle.Bottom, Height = 196, Padding = new Padding(14, 10, 14, 12) };
        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.Dock = DockStyle.Fill;
        _log.BackColor = Color.FromArgb(252, 252, 253);
        _log.Font = new Font("Consolas", 8.5f);
        _log.BorderStyle = BorderStyle.FixedSingle;

        _openLogs.Text = "Log folder";
        _openLogs.Size = new Size(104, 26);
        _openLogs.Dock = DockStyle.Right;
        _openLogs.FlatStyle = FlatStyle.System;
        _openLogs.Click += (_, _) => OpenLogFolder();

        var logHeading = new Panel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(0, 0, 0, 6) };
        var logTitle = Heading("What has happened");
        logTitle.AutoSize = false;
        logTitle.Dock = DockStyle.Fill;
        logTitle.TextAlign = ContentAlignment.MiddleLeft;
        logHeading.Controls.Add(logTitle);
        logHeading.Controls.Add(_openLogs);

        // The Fill text box is added before its Top heading, so the heading is laid out first and
        // the box takes the rest of the panel.
        log.Controls.Add(_log);
        log.Controls.Add(logHeading);

        // Phones: the heading and how many handsets are registered.
        var phones = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Padding = new Padding(14, 10, 14, 12), AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        };

        // Fixed at 301 px, the same inner width as the identity table, so the count label docked
        // right lines up with the buttons above it.
        var phonesTop = new Panel { Width = 301, Height = 26, Margin = new Padding(0) };
        var phonesTitle = Heading("Phones");
        phonesTitle.AutoSize = false;
        phonesTitle.Dock = DockStyle.Fill;
        phonesTitle.TextAlign = ContentAlignment.MiddleLeft;
        _pairedCount.AutoSize = false;
        _pairedCount.Dock = DockStyle.Right;
        _pairedCount.Width = 130;
        _pairedCount.TextAlign = ContentAlignment.MiddleRight;
        _pairedCount.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        _pairedCount.ForeColor = Navy;
        _pairedCount.Text = string.Empty;
        phonesTop.Controls.Add(phonesTitle);
        phonesTop.Controls.Add(_pairedCount);
        phones.Controls.Add(phonesTop);

        // The companies
        var picker = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 10) };

        var companiesTop = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(0, 0, 0, 6) };
        var companiesTitle = Heading("Companies");
        companiesTitle.AutoSize = false;
        companiesTitle.Dock = DockStyle.Fill;
        companiesTitle.TextAlign = ContentAlignment.MiddleLeft;
        _refreshCompanies.Text = "Reload";
        _refreshCompanies.Size = new Size(86, 26);
        _refreshCompanies.Dock = DockStyle.Right;
        _refreshCompanies.FlatStyle = FlatStyle.System;
        // Reload reads the company list from Tally again through LoadCompaniesAsync.
        _refreshCompanies.Click += async (_, _) => await LoadCompaniesAsync();
        companiesTop.Controls.Add(companiesTitle);
        companiesTop.Controls.Add(_refreshCompanies);

        _companies.Dock = DockStyle.Fill;
        _companies.CheckOnClick = true;
        _companies.BorderStyle = BorderStyle.FixedSingle;
        _companies.IntegralHeight = false;
        // ItemCheck fires before the box changes its state, which is why OnCompanyChecked reads
        // e.NewValue rather than the current check state.
        _companies.ItemCheck += OnCompanyChecked;

        // Reading the adds backwards: the right rule, the header at the top, a rule under it, the
        // log at the bottom, a rule, the phones block above the log, another rule, and then the
        // company picker fills what is left.
        picker.Controls.Add(_companies);
        picker.Controls.Add(companiesTop);
        sidebar.Controls.Add(picker);
        sidebar.Controls.Add(Rule(DockStyle.Bottom));
        sidebar.Controls.Add(phones);
        sidebar.Controls.Add(Rule(DockStyle.Bottom));
        sidebar.Controls.Add(log);
        sidebar.Controls.Add(Rule(DockStyle.Top));
        sidebar.Controls.Add(header);
        sidebar.Controls.Add(Rule(DockStyle.Right));
        return sidebar;
    }

    /// <summary>
    /// The folder is created first so the shell has something to open even before anything has been
    /// logged. UseShellExecute hands the path to Windows to open, and any failure is only written
    /// to the log.
    /// </summary>
    private static void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(Config.LogDirectory);
            Process.Start(new ProcessStartInfo(Config.LogDirectory) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            App.Log("could not open the log folder: " + exception.Message);
        }
    }

    private Control BuildEntriesPane()
    {
        var pane = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

        // The status strip and its buttons. Pills and buttons on one block; the block stacks instead of wrapping
        // when the window is too narrow to hold both.
        var strip = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(14, 8, 14, 10) };
        var pills = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0),
        };
        pills.Controls.Add(Pill("Tally", _tallyValue));
        pills.Controls.Add(Pill("Relay", _relayValue));
        pills.Controls.Add(Pill("Last sync", _syncValue));

        _testButton.Text = "Test Tally";
        _testButton.Size = new Size(124, 30);
        _testButton.Margin = new Padding(0, 0, 8, 0);
        _testButton.FlatStyle = FlatStyle.System;
        // Test Tally re-runs the whole first look: ping, companies, licence, the serial check and
        // the relay state.
        _testButton.Click += async (_, _) => await FirstLookAsync();

        _syncButton.Text = "Sync now";
        _syncButton.Size = new Size(124, 30);
        _syncButton.Margin = new Padding(0);
        _syncButton.FlatStyle = FlatStyle.System;
        _syncButton.Click += async (_, _) => await SyncAsync(false);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(0, 7, 0, 0),
            Margin = new Padding(0),
        };
        actions.Controls.Add(_testButton);
        actions.Controls.Add(_syncButton);

        strip.Controls.Add(actions);
        strip.Controls.Add(pills);
        // Both handlers recompute the layout: the strip's width decides how the pills wrap, and
        // the pills' new height decides how tall the strip must be.
        strip.SizeChanged += (_, _) => FitStrip(strip, pills, actions);
        pills.SizeChanged += (_, _) => FitStrip(strip, pills, actions);

        // The entries, and what pressing Accept would do to Tally with each one.
        var heading = new Panel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(14, 0, 14, 0) };
        var headingTitle = new Label
        {
            Text = "Entries from phones",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(0, 2),
        };
        _entriesCount.AutoSize = false;
        _entriesCount.Dock = DockStyle.Right;
        _entriesCount.Width = 220;
        _entriesCount.TextAlign = ContentAlignment.MiddleRight;
        _entriesCount.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        _entriesCount.ForeColor = Muted;
        _entriesCount.Text = "none waiting";
        _showDecided.Width = 168;
        _showDecided.Dock = DockStyle.Right;
        _showDecided.FlatStyle = FlatStyle.System;
        _showDecided.Text = "Show decided";
        // Toggling does not change the store's version, so _entriesSeen is reset to force
        // RefreshEntries to rebuild the list.
        _showDecided.Click += (_, _) =>
        {
            _withDecided = !_withDecided;
            _entriesSeen = -1;
            RefreshEntries();
        };
        heading.Controls.Add(headingTitle);
        heading.Controls.Add(_entriesCount);
        heading.Controls.Add(_showDecided);

        var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 8) };
        _entries.View = View.Details;
        _entries.FullRowSelect = true;
        _entries.MultiSelect = false;
        _entries.HideSelection = false;
        _entries.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        _entries.Dock = DockStyle.Fill;
        // The Entry column's 320 px is only a starting width. FitEntryColumns widens it to use
        // whatever space the other three columns leave.
        _entries.Columns.Add("Date", 88);
        _entries.Columns.Add("Entry", 320);
        _entries.Columns.Add("Amount", 112, HorizontalAlignment.Right);
        _entries.Columns.Add("Phone", 140);
        _entries.SizeChanged += (_, _) => FitEntryColumns();
        // The event also fires while RefreshEntries clears and refills the list, and ShowDetail
        // ignores those calls through _refilling.
        _entries.SelectedIndexChanged += (_, _) => ShowDetail();
        listHost.Controls.Add(_entries);

        // The wording depends on whether watching is on: with WatchSeconds above zero it mentions
        // both intervals, otherwise only the full read every SyncMinutes.
        var note = Small("Click a line to see on the right exactly what it will put into Tally. Nothing from a phone enters the books until it is accepted here.  " +
                         (_config.WatchSeconds > 0
                             ? $"Live: Tally is watched every {_config.WatchSeconds} s and read in full every {_config.SyncMinutes} min while this window is open."
                             : $"Tally is read every {_config.SyncMinutes} min while this window is open."));
        note.AutoSize = true;
        note.Dock = DockStyle.Bottom;
        note.Padding = new Padding(14, 0, 14, 6);

        // The strip is added last, so it is laid out first at the top. The rule, the heading and
        // the bottom note follow, and the list fills the rest.
        pane.Controls.Add(listHost);
        pane.Controls.Add(note);
        pane.Controls.Add(heading);
        pane.Controls.Add(Rule(DockStyle.Top));
        pane.Controls.Add(strip);
        return pane;
    }

    /// <summary>Stretch the Entry column over what Date, Amount and Phone leave, so there is no empty gap at the right of the list.</summary>
    private void FitEntryColumns()
    {
        // SizeChanged can fire while the control is being disposed, or before all four columns
        // exist, and in either case there is nothing to fit.
        if (_entries.IsDisposed || _entries.Columns.Count < 4)
        {
            return;
        }

        // With Date 88, Amount 112 and Phone 140 the others take 340 px. A client width of 900
        // gives Entry 900 − 340 − 4 = 556, and a width of 400 would give 56, which is raised to
        // the floor of 180.
        var others = _entries.Columns[0].Width + _entries.Columns[2].Width + _entries.Columns[3].Width;
        _entries.Columns[1].Width = Math.Max(180, _entries.ClientSize.Width - others - 4);
    }

    /// <summary>
    /// A status strip that wraps its pills over as many rows as the window is wide, with its buttons underneath:
    /// nothing is ever cut off, and the strip grows by exactly what the two take.
    /// </summary>
    private static void FitStrip(Panel strip, FlowLayoutPanel pills, FlowLayoutPanel actions)
    {
        if (strip.IsDisposed || pills.IsDisposed)
        {
            return;
        }

        // The pills may be no wider than the strip's inner width. With a client width of 600 and
        // 28 px of padding they wrap at 572, and they never wrap narrower than 160.
        var available = strip.ClientSize.Width - strip.Padding.Horizontal;
        pills.MaximumSize = new Size(Math.Max(160, available), 0);

        // For example, pills that need 28 px and buttons that need 37 px, plus 18 px of vertical
        // padding, give 83. The strip is never shorter than 76.
        var wanted = Math.Max(76, pills.PreferredSize.Height + actions.PreferredSize.Height + strip.Padding.Vertical);
        // Assigning Height raises SizeChanged, which calls this method again. Writing only when
        // the value differs stops that call from looping.
        if (strip.Height != wanted)
        {
            strip.Height = wanted;
        }
    }

    /// <summary>The right-hand column: what the selected entry will put into Tally, and the buttons to decide on it.</summary>
    private Control BuildDetailPane()
    {
        // A fixed 392 px column docked right, holding a scrolling description above the decision
        // buttons.
        var pane = new Panel { Dock = DockStyle.Right, Width = 392, BackColor = Surface };

        // Reject, then Accept, with Accept filling what is left.
        var decisions = new Panel { Dock = DockStyle.Top, Height = 40 };
        _rejectEntry.Text = "Reject…";
        _rejectEntry.Width = 108;
        _rejectEntry.Dock = DockStyle.Right;
        _rejectEntry.FlatStyle = FlatStyle.Flat;
        _rejectEntry.FlatAppearance.BorderColor = Color.FromArgb(142, 42, 34);
        _rejectEntry.ForeColor = Color.White;
        _rejectEntry.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _rejectEntry.Enabled = false;
        _rejectEntry.Click += async (_, _) => await DecideEntryAsync(accept: false);
        _acceptEntry.Text = "Accept into Tally";
        _acceptEntry.Dock = DockStyle.Fill;
        _acceptEntry.FlatStyle = FlatStyle.Flat;
        _acceptEntry.FlatAppearance.BorderColor = Color.FromArgb(22, 92, 56);
        _acceptEntry.ForeColor = Color.White;
        _acceptEntry.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _acceptEntry.Enabled = false;
        _acceptEntry.Click += async (_, _) => await DecideEntryAsync(accept: true);
        _detailNote.Text = "Accept posts it into Tally; the phone is shown the number. Reject asks for a reason and sends that to the phone.";
        _detailNote.ForeColor = Muted;
        _detailNote.Font = new Font("Segoe UI", 9f);
        _detailNote.AutoSize = true;
        _detailNote.MaximumSize = new Size(363, 0); // wraps, like the rest of this column
        _detailNote.Dock = DockStyle.Top;
        _detailNote.Padding = new Padding(0, 8, 0, 0);
        // Reject is added last, so it is laid out first against the right edge. The 8 px spacer
        // goes next to it, and Accept fills the width that remains.
        decisions.Controls.Add(_acceptEntry);
        decisions.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
        decisions.Controls.Add(_rejectEntry);

        var bottom = new Panel { Dock = DockStyle.Bottom, Padding = new Padding(14, 10, 14, 12), Height = 120 };
        bottom.Controls.Add(_detailNote);
        bottom.Controls.Add(decisions);

        var scroller = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 8) };
        // The description can be longer than the pane, so the panel scrolls instead of clipping
        // the item list.
        scroller.AutoScroll = true;
        _detailTitle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        _detailTitle.AutoSize = false;
        _detailTitle.Dock = DockStyle.Top;
        _detailTitle.Height = 26;
        _detailTitle.Text = string.Empty;
        _detailSub.ForeColor = Muted;
        _detailSub.Font = new Font("Segoe UI", 9f);
        _detailSub.AutoSize = false;
        _detailSub.Dock = DockStyle.Top;
        _detailSub.Height = 20;
        _detailSub.Text = string.Empty;

        _detailGrid.Dock = DockStyle.Top;
        _detailGrid.AutoSize = true;
        _detailGrid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _detailGrid.ColumnCount = 2;
        _detailGrid.Width = 363; // scrollbar and padding away from the pane, so a wrapped value breaks rather than clipping
        _detailGrid.Margin = new Padding(0);
        _detailGrid.Padding = new Padding(0, 6, 0, 0);
        _detailGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _detailGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _detailFlag.AutoSize = true;
        _detailFlag.MaximumSize = new Size(363, 0);
        _detailFlag.Dock = DockStyle.Top;
        _detailFlag.BackColor = Color.FromArgb(255, 246, 226);
        _detailFlag.ForeColor = Color.FromArgb(107, 82, 0);
        _detailFlag.Font = new Font("Segoe UI", 9f);
        _detailFlag.Padding = new Padding(9, 6, 9, 7);
        _detailFlag.Margin = new Padding(0, 10, 0, 0);
        _detailFlag.Visible = false;

        _detailItemsHead.Text = "Goods on the bill";
        _detailItemsHead.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        _detailItemsHead.AutoSize = false;
        _detailItemsHead.Dock = DockStyle.Top;
        _detailItemsHead.Height = 26;
        _detailItemsHead.Padding = new Padding(0, 8, 0, 0);
        _detailItemsHead.Visible = false;

        _detailItems.View = View.Details;
        _detailItems.FullRowSelect = true;
        _detailItems.MultiSelect = false;
        _detailItems.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        _detailItems.Dock = DockStyle.Top;
        _detailItems.Height = 112;
        _detailItems.Columns.Add("Item", 168);
        _detailItems.Columns.Add("Qty", 74, HorizontalAlignment.Right);
        _detailItems.Columns.Add("Amount", 96, HorizontalAlignment.Right);
        _detailItems.Visible = false;

        _detailEmpty.Text = "Click an entry in the middle to see exactly what it will put into Tally — the voucher type, the number Tally will give it, and the buyer as Tally holds them.";
        _detailEmpty.ForeColor = Muted;
        _detailEmpty.AutoSize = true;
        _detailEmpty.MaximumSize = new Size(363, 0);
        _detailEmpty.Dock = DockStyle.Top;

        // Top-docked controls stack in reverse order of being added, so the title, added last, ends up at the top.
        scroller.Controls.Add(_detailItems);
        scroller.Controls.Add(_detailItemsHead);
        scroller.Controls.Add(_detailFlag);
        scroller.Controls.Add(_detailGrid);
        scroller.Controls.Add(_detailEmpty);
        scroller.Controls.Add(_detailSub);
        scroller.Controls.Add(_detailTitle);

        pane.Controls.Add(scroller);
        pane.Controls.Add(bottom);
        pane.Controls.Add(Rule(DockStyle.Left));
        // This puts the column into its "Nothing selected" state and greys out both buttons before
        // the form is first shown.
        ClearDetail();
        return pane;
    }

    /// <summary>
    /// This also drops _plan and _planState. That way a later Accept cannot reuse a plan worked out
    /// for an entry that is no longer shown.
    /// </summary>
    private void ClearDetail()
    {
        _detailRow = null;
        _detailEntry = null;
        _plan = null;
        _planState = string.Empty;
        _detailTitle.Text = "Nothing selected";
        _detailSub.Text = string.Empty;
        _detailEmpty.Visible = true;
        _detailFlag.Visible = false;
        _detailItems.Visible = false;
        _detailItemsHead.Visible = false;
        ClearGrid();
        EnableDecide(false);
    }

    /// <summary>Empty the table, disposing what was in it.</summary>
    private void ClearGrid()
    {
        _detailGrid.SuspendLayout();
        // The controls are copied out before Clear, because Clear only removes them. Each old
        // label is then disposed together with its window handle and font.
        var old = _detailGrid.Controls.Cast<Control>().ToList();
        _detailGrid.Controls.Clear();
        foreach (var control in old)
        {
            control.Dispose();
        }

        _detailGrid.RowStyles.Clear();
        // RowCount is reset to zero so that AddDetailRow numbers new rows from 0 again.
        _detailGrid.RowCount = 0;
        _detailGrid.ResumeLayout();
    }

    /// <summary>One row of the right-hand table: a key and its value.</summary>
    private void AddDetailRow(string key, string value, Color? colour = null, bool strong = false)
    {
        // Each call appends one auto-sized row, with the muted key in column 0 and the value in
        // column 1. An empty key leaves the left cell blank, which is used for notes under a
        // value.
        var row = _detailGrid.RowCount;
        _detailGrid.RowCount = row + 1;
        _detailGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _detailGrid.Controls.Add(new Label
        {
            Text = key, AutoSize = true, ForeColor = Muted,
            Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(0, 5, 6, 3),
        }, 0, row);

        // The value may be as wide as the grid less 124 px for the key column; at 363 px that is
        // 239. Anything longer wraps onto more lines.
        _detailGrid.Controls.Add(new Label
        {
            Text = value,
            AutoSize = true,
            MaximumSize = new Size(_detailGrid.Width - 124, 0),
            ForeColor = colour ?? Ink,
            Font = new Font("Segoe UI", strong ? 10.5f : 9.5f, strong ? FontStyle.Bold : FontStyle.Regular),
            Margin = new Padding(0, 4, 0, 3),
        }, 1, row);
    }

    /// <summary>Show the selected entry in the right-hand column, and for a pending invoice ask Tally what it would make of it.</summary>
    private void ShowDetail()
    {
        // Selection changes made while RefreshEntries is rebuilding the list are ignored here.
        // RefreshEntries calls this method itself once the list is complete.
        if (_refilling)
        {
            return;
        }

        // The token is bumped before any early return, so a plan fetch still in flight is
        // discarded even when the selection has been cleared.
        _detailToken++;
        var token = _detailToken;
        _plan = null;
        _planState = string.Empty;

        // An empty selection, or an item without a string Tag, clears the column.
        if (_entries.SelectedItems.Count == 0 || _entries.SelectedItems[0].Tag is not string id)
        {
            ClearDetail();
            return;
        }

        // The row is read again from the store, because it may have been decided or removed since
        // the list was drawn.
        var row = _store.PhoneEntry(id);
        if (row == null)
        {
            ClearDetail();
            return;
        }

        _detailRow = row;
        _detailEntry = TryParseEntry(row.Payload);
        PaintDetail();

        // Only a readable, pending sales invoice gets a plan, and only while the window is
        // unlocked. The column is painted once with the entry and then again with "asking" while
        // Tally is being asked.
        if (_detailEntry is { IsMoney: false } invoice && row.Status == "pending" && !_locked)
        {
            _planState = "asking";
            PaintDetail();
            // The fetch is not awaited. It reports back through PaintDetail, and only if the token
            // still matches.
            _ = FetchPlanAsync(token, row, invoice);
        }
    }

    private async Task FetchPlanAsync(int token, Store.PhoneEntryRow row, PhoneEntry entry)
    {
        SalesPlan? plan = null;
        var failed = string.Empty;
        try
        {
            // The engine returns null when it cannot plan right now, and the code treats that as
            // busy rather than as a failure from Tally. Only a TallyRequestException is caught
            // here.
            plan = await _engine.PlanSalesAsync(row.CompanyName, entry, CancellationToken.None);
            if (plan == null)
            {
                failed = "the connector is busy reading Tally";
            }
        }
        catch (TallyRequestException exception)
        {
            failed = App.Scrub(exception.Message);
        }

        if (IsDisposed || token != _detailToken)
        {
            return; // another entry was selected, or the list repainted, while Tally was being asked
        }

        _plan = plan;
        // After this, _planState is either empty (a plan arrived) or the reason text that
        // PaintDetail shows under Voucher No.
        _planState = plan == null ? failed : string.Empty;
        PaintDetail();
    }

    /// <summary>Draw whatever the right-hand column knows about the entry, and enable the decision buttons.</summary>
    private void PaintDetail()
    {
        // There is nothing to paint without a row. This can happen when a plan fetch finishes
        // after the form has been disposed.
        if (IsDisposed || _detailRow == null)
        {
            return;
        }

        var row = _detailRow;
        var entry = _detailEntry;
        _detailEmpty.Visible = false;
        // Kind "receipt" and "payment" get their own titles. Every other kind reads as a sales
        // invoice, and an unreadable payload gets the generic title.
        _detailTitle.Text = entry == null ? "Entry from the phone" :
            entry.Kind == "receipt" ? "Receipt from the phone" :
            entry.Kind == "payment" ? "Payment from the phone" :
            "Sales invoice from the phone";
        // Decided entries get no suffix. Online entries are told they post themselves after
        // AutoPostSeconds, entries made offline are told they wait for Accept, and unreadable
        // entries get nothing.
        var timing = row.Status != "pending" ? string.Empty :
            entry != null && !entry.MadeOffline ? $"  ·  goes into Tally by itself {AutoPostSeconds}s after it arrived" :
            entry == null ? string.Empty : "  ·  made offline, so it waits for Accept";
        _detailSub.Text = $"Ref {row.Ref}  ·  {row.DeviceName}  ·  received {Friendly(row.ReceivedAt)}{timing}";

        // Rows are added with layout suspended and resumed only after the Decision row, so the
        // grid lays out once.
        ClearGrid();
        _detailGrid.SuspendLayout();
        AddDetailRow("Company", row.CompanyName, strong: true);
        if (entry == null)
        {
            // With no readable payload, the only things left to show are the row's own kind, party
            // and amount, and a red note.
            AddDetailRow("Entry", row.Kind + " — " + row.Party);
            AddDetailRow("Amount", row.Amount.ToString("N2", CultureInfo.InvariantCulture), strong: true);
            AddDetailRow("", "This entry cannot be read on the PC. Reject it and ask for it again.", colour: Bad);
        }
        else if (entry.IsMoney)
        {
            AddDetailRow("Date", FriendlyDate(entry.Date));
            // A number typed on the phone is shown only when it is not blank after trimming.
            var no = entry.ChosenNumber.Trim();
            if (no.Length > 0)
            {
                AddDetailRow("Voucher No.", no + "   — chosen on the phone", strong: true);
            }

            AddDetailRow(entry.Kind == "receipt" ? "From" : "To", entry.Party, strong: true);
            AddDetailRow(entry.Kind == "receipt" ? "Into" : "Out of", entry.Account);
            AddDetailRow("Amount", entry.Amount.ToString("N2", CultureInfo.InvariantCulture), strong: true);
            if (entry.Narration.Trim().Length > 0)
            {
                AddDetailRow("Narration", entry.Narration.Trim());
            }
        }
        else
        {
            // The voucher type is chosen in this order: the plan's type if it has one, else the
            // type the phone sent, else "Sales".
            var voucherType = _plan?.VoucherType is { Length: > 0 } planned ? planned :
                entry.VoucherType.Length > 0 ? entry.VoucherType : "Sales";
            AddDetailRow("Voucher type", voucherType, strong: true);

            var chosen = entry.ChosenNumber.Trim();
            // The first case that applies wins. With no chosen number and a planned "S/105", the
            // value is "S/105 — Tally will give this". While the fetch runs it is "asking Tally…".
            // A failed fetch with reason "timeout" shows "could not ask Tally: timeout".
            var voucherNumber = chosen.Length > 0 ? chosen + "   — chosen on the phone" :
                _plan?.Number is { Length: > 0 } number ? number + "   — Tally will give this" :
                _planState == "asking" ? "asking Tally…" :
                _planState.Length > 0 ? "could not ask Tally: " + _planState :
                _plan != null ? "Tally will number it (no earlier bill of this type to count from)" :
                entry.ExpectedNumber.Length > 0 ? entry.ExpectedNumber + " (as the phone was shown)" : "—";
            // The value turns Warn only when Tally could not be asked and the phone chose no
            // number. It is bold when a number is actually known.
            AddDetailRow("Voucher No.", voucherNumber,
                colour: chosen.Length == 0 && _planState.Length > 0 && _planState != "asking" ? Warn : null,
                strong: chosen.Length > 0 || _plan?.Number is { Length: > 0 });

            AddDetailRow("Date", FriendlyDate(entry.Date));
            // The buyer is Tally's mailing name when the plan found the ledger and it has one.
            // Otherwise it is the party name as the phone sent it.
            AddDetailRow("Buyer", _plan?.Party?.MailingName is { Length: > 0 } name ? name : entry.Party, strong: true);
            // A plan without a party means Tally was asked and has no ledger by that name. Without
            // any plan, neither line is shown.
            if (_plan?.Party is { } ledger)
            {
                AddDetailRow("", ledger.Summary);
            }
            else if (_plan != null)
            {
                AddDetailRow("", "Tally has no ledger called “" + entry.Party + "” — it will refuse this entry.", colour: Bad);
            }

            if (_plan?.Gst is { } gst && gst.Registration is { Length: > 0 })
            {
                AddDetailRow("GST", gst.Registration + " · " + gst.Gstin);
            }

            AddDetailRow("Amount", entry.Amount.ToString("N2", CultureInfo.InvariantCulture), strong: true);
        }

        // A posted entry shows Tally's number in Good. A rejected entry shows its reason, and any
        // other non-pending status is shown as it stands, both in Bad.
        if (row.Status != "pending")
        {
            var decided = row.Status == "posted" ? "accepted — Tally gave it " + row.VoucherNumber
                : row.Status == "rejected" ? "rejected — " + row.Reason
                : row.Status;
            AddDetailRow("Decision", decided,
                colour: row.Status == "posted" ? Good : Bad, strong: true);
        }

        _detailGrid.ResumeLayout();

        // For example, if the phone was shown S/104 and Tally now plans S/106 with no number
        // chosen on the phone, the amber note explains the gap.
        if (_plan is { Number.Length: > 0 } && entry is { IsMoney: false, ExpectedNumber.Length: > 0 }
            && entry.ChosenNumber.Trim().Length == 0 && _plan.Number != entry.ExpectedNumber)
        {
            _detailFlag.Visible = true;
            _detailFlag.Text = "The phone was shown " + entry.ExpectedNumber + "; bills made since then moved the number on.";
        }
        else
        {
            _detailFlag.Visible = false;
        }

        // Money entries and unreadable payloads have no goods, so the item list and its heading
        // stay hidden.
        var lines = entry is { IsMoney: false } ? entry.Items : [];
        _detailItems.BeginUpdate();
        _detailItems.Items.Clear();
        foreach (var item in lines)
        {
            var line = new ListViewItem(item.ItemName);
            // The quantity keeps at most three decimals. 2.5 in kg reads "2.5 kg", and 3 with no
            // unit reads "3" once the trailing space is trimmed.
            line.SubItems.Add($"{item.Qty:0.###} {item.Unit}".Trim());
            line.SubItems.Add(item.Amount.ToString("N2", CultureInfo.InvariantCulture));
            _detailItems.Items.Add(line);
        }

        _detailItems.EndUpdate();
        _detailItems.Visible = _detailItemsHead.Visible = lines.Count > 0;

        // The buttons are enabled only for a pending entry on an unlocked window, and EnableDecide
        // turns them off again while anything is being posted.
        EnableDecide(row.Status == "pending" && !_locked);
    }

    private void EnableDecide(bool on)
    {
        // Any id in _posting disables both buttons, whichever entry it belongs to. This includes
        // an entry whose reject reason is still being typed.
        if (_posting.Count > 0)
        {
            on = false; // an entry is already going in; pressing Accept again cannot post it twice by mistake
        }

        _acceptEntry.Enabled = _rejectEntry.Enabled = on;
        // Disabled buttons are drawn grey with grey text, because the flat style would otherwise
        // keep their red and green.
        _acceptEntry.BackColor = on ? Good : Color.FromArgb(214, 218, 224);
        _rejectEntry.BackColor = on ? Bad : Color.FromArgb(214, 218, 224);
        _acceptEntry.ForeColor = _rejectEntry.ForeColor = on ? Color.White : Color.FromArgb(120, 126, 134);
    }

    /// <summary>A stored UTC time stamp, shown in local time.</summary>
    private static string Friendly(string stamp)
    {
        // A stamp without a zone is taken as UTC, and the result is converted to local time for
        // display. Text that does not parse is shown unchanged.
        if (DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
        {
            return utc.ToLocalTime().ToString("d-MMM HH:mm", CultureInfo.InvariantCulture);
        }

        return stamp;
    }

    /// <summary>Rebuild the list from the PC's store; cheap, and nothing here leaves the machine.</summary>
    private void RefreshEntries()
    {
        if (IsDisposed)
        {
            return;
        }

        // The store's version counter is compared with the last one painted. Setting _entriesSeen
        // to −1 anywhere forces the next call past this check.
        var version = _store.Version;
        if (version == _entriesSeen)
        {
            return; // nothing has changed since the last paint
        }

        _entriesSeen = version;

        // The selected id is kept across the rebuild so that the same entry stays selected when it
        // is still in the list.
        var selected = _entries.SelectedItems.Count > 0 ? _entries.SelectedItems[0].Tag as string : null;

        var rows = _store.PhoneEntries();
        // Pending entries come first in the list. Arrivals are worked out from this pending set on
        // every rebuild, but each entry is announced only once.
        var open = rows.Where(e => e.Status == "pending").ToList();
        AnnounceArrivals(open);

        // Decided entries are sorted newest first by their DecidedAt stamp, or by ReceivedAt when
        // they have none. At most 25 are shown, and only while "Show decided" is on.
        var decided = rows.Where(e => e.Status != "pending")
            .OrderByDescending(e => e.DecidedAt ?? e.ReceivedAt).ToList();
        var shown = _withDecided ? decided.Take(25).ToList() : new List<Store.PhoneEntryRow>();

        // _refilling covers the Clear and the re-selection below, so SelectedIndexChanged does not
        // run ShowDetail once for each item.
        _refilling = true;
        _entries.BeginUpdate();
        _entries.Items.Clear();
        foreach (var row in open.Concat(shown))
        {
            var parsed = TryParseEntry(row.Payload);
            var done = row.Status != "pending";
            var what = parsed?.Summary ?? row.Kind + " — " + row.Party;
            if (row.Status == "posted")
            {
                what += "      accepted as " + row.VoucherNumber;
            }
            else if (row.Status == "rejected")
            {
                what += "      rejected: " + row.Reason;
            }
            else if (_posting.Contains(row.Id))
            {
                // A pending row whose id is in _posting is being accepted or auto-posted right
                // now, or has a reject reason being typed.
                what += "      going into Tally…"; // the ledger takes a few seconds, and a silent list reads as nothing happening
            }

            var line = new ListViewItem(FriendlyDate(row.Date)) { Tag = row.Id };
            line.SubItems.Add(what);
            line.SubItems.Add(row.Amount.ToString("N2", CultureInfo.InvariantCulture));
            line.SubItems.Add(row.DeviceName);
            if (done || _posting.Contains(row.Id))
            {
                line.ForeColor = Muted; // decided or going in already, either way not waiting for anyone
            }

            if (row.Id == selected)
            {
                line.Selected = true;
            }

            _entries.Items.Add(line);
        }

        _entries.EndUpdate();
        _refilling = false;
        FitEntryColumns();

        var waiting = open.Count;
        // For example, three pending entries give "3 waiting for Accept" in Warn, and none gives
        // "none waiting" in Muted.
        Set(_entriesCount, waiting == 0 ? "none waiting" : $"{waiting} waiting for Accept", waiting == 0 ? Muted : Warn);
        // With seven decided entries and the toggle off the button reads "Show decided (7)". It is
        // disabled only when nothing has been decided and the toggle is off.
        _showDecided.Text = _withDecided ? "Waiting only" : decided.Count == 0 ? "Show decided" : $"Show decided ({decided.Count})";
        _showDecided.Enabled = _withDecided || decided.Count > 0;

        // ShowDetail runs once after every rebuild. It bumps the token, so a plan fetch started
        // before the rebuild is discarded and, for a pending invoice, asked again.
        ShowDetail();
    }

    /// <summary>
    /// A phone's entries appear without the operator doing anything; say so once for each, so the counter knows
    /// something is waiting and what it is worth, without being told again every time the list is refreshed.
    /// </summary>
    private void AnnounceArrivals(List<Store.PhoneEntryRow> pending)
    {
        // Fresh ids are taken before the pending ids are added to the known set. Otherwise nothing
        // would ever count as new.
        var fresh = pending.Where(e => !_entriesKnown.Contains(e.Id)).ToList();
        foreach (var row in pending)
        {
            _entriesKnown.Add(row.Id);
        }

        if (_entriesFirstLook)
        {
            _entriesFirstLook = false; // what was already waiting when the window opened is not "something new has arrived"
            return;
        }

        if (fresh.Count == 0)
        {
            return;
        }

        foreach (var row in fresh)
        {
            var parsed = TryParseEntry(row.Payload);
            // Each new entry gets one log line, for example "… sent … for 1,250.00", which says
            // whether it is about to post itself or waits for Accept.
            Say($"{row.DeviceName} sent {parsed?.Summary ?? row.Kind} for {row.Amount:N2}"
                + (parsed is { MadeOffline: false } ? $" — going into Tally in {AutoPostSeconds} seconds." : " — waiting for Accept (made offline)."));
        }

        // The balloon is shown only when the window is hidden, minimised or without focus.
        if (Visible && WindowState != FormWindowState.Minimized && ContainsFocus)
        {
            return; // in front of them and they are looking: the list itself is the whole of the news
        }

        // A single arrival is described in full. Several arrivals are counted, so three new
        // entries with five pending give "3 entries from the phones" and "5 now waiting."
        var first = TryParseEntry(fresh[0].Payload);
        var heading = fresh.Count == 1 ? "An entry from " + fresh[0].DeviceName : $"{fresh.Count} entries from the phones";
        var body = fresh.Count == 1
            ? $"{first?.Summary ?? fresh[0].Kind} for {fresh[0].Amount:N2}."
              + (first is { MadeOffline: false } ? $" It goes into Tally by itself in {AutoPostSeconds} seconds." : " It was made offline and is waiting for Accept.")
            : $"{pending.Count} now waiting. Open PrimePlus to look at them.";
        _tray.ShowBalloonTip(6000, heading, App.Scrub(body), ToolTipIcon.Info);
    }

    /// <summary>One stored payload, or null when it cannot be read; callers show what else they have rather than nothing.</summary>
    private static PhoneEntry? TryParseEntry(string payload)
    {
        // Only a JsonException, which is what JsonDocument.Parse throws for malformed text, is
        // turned into null.
        try
        {
            using var document = JsonDocument.Parse(payload);
            return PhoneEntry.From(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Normally yyyy-MM-dd; kept as the phone sent it if not, rather than hidden.</summary>
    private static string FriendlyDate(string iso)
        => DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d-MMM-yy", CultureInfo.InvariantCulture)
            : iso;

    /// <summary>
    /// Send whatever entries made online have been waiting this long. Anything the phone made offline is left to
    /// the operator's decision.
    /// </summary>
    private async Task AutoPostDueAsync()
    {
        // No pass starts while another is still running, while the window is locked, or after the
        // form has been disposed.
        if (_autoPosting || _locked || IsDisposed)
        {
            return;
        }

        var due = new List<(Store.PhoneEntryRow Row, PhoneEntry Entry)>();
        foreach (var row in _store.PhoneEntries("pending"))
        {
            var entry = TryParseEntry(row.Payload);
            // An entry is due only when it parses, was made online, is at least AutoPostSeconds
            // old and is not already posting. Received 45 s ago it waits, and at 61 s it is due. A
            // stamp that cannot be read gives an age of zero, so that entry is never due.
            if (entry is not { MadeOffline: false } || Age(row.ReceivedAt) < TimeSpan.FromSeconds(AutoPostSeconds)
                || _posting.Contains(row.Id))
            {
                continue;
            }

            if (_detailRow?.Id == row.Id && ContainsFocus)
            {
                continue; // somebody is reading it; the next tick can have it when they have let go
            }

            due.Add((row, entry));
        }

        if (due.Count == 0)
        {
            return;
        }

        // The flag is raised only when there is work, and it is dropped in the finally block even
        // if a post throws.
        _autoPosting = true;
        try
        {
            foreach (var (row, entry) in due)
            {
                // A lock or a close in the middle of a pass stops the remaining posts. The finally
                // block still rebuilds the list.
                if (IsDisposed || _locked)
                {
                    return;
                }

                // The status is read again, because the operator may have accepted or rejected
                // this entry while an earlier one was going in.
                if (_store.PhoneEntry(row.Id)?.Status != "pending")
                {
                    continue;
                }

                // Entries are posted one at a time, so each post is finished before the next
                // status read.
                await AutoPostOneAsync(row, entry);
            }
        }
        finally
        {
            // A forced rebuild after the pass shows the new decisions and removes the "going into
            // Tally…" markers.
            _autoPosting = false;
            _entriesSeen = -1;
            RefreshEntries();
        }
    }

    private async Task AutoPostOneAsync(Store.PhoneEntryRow row, PhoneEntry entry)
    {
        // HashSet.Add returns false when the id is already present, which means a manual Accept or
        // a reject prompt already owns this entry.
        if (!_posting.Add(row.Id))
        {
            return; // already going in
        }

        try
        {
            await AutoPostCoreAsync(row, entry);
        }
        finally
        {
            // The id is removed in finally, so a failed or thrown post does not leave the entry
            // blocked for good.
            _posting.Remove(row.Id);
        }
    }

    /// <summary>
    /// Invoices need a plan and an existing buyer ledger before they are posted. Receipts and
    /// payments are posted directly with no plan. Every early return leaves the entry pending, so a
    /// later watch tick tries it again.
    /// </summary>
    private async Task AutoPostCoreAsync(Store.PhoneEntryRow row, PhoneEntry entry)
    {
        SalesPlan? plan = null;
        if (!entry.IsMoney)
        {
            try
            {
                plan = await _engine.PlanSalesAsync(row.CompanyName, entry, CancellationToken.None);
            }
            catch (TallyRequestException exception)
            {
                Say($"{row.Ref} is waiting for Accept: Tally did not answer ({exception.Message}).", true);
                return;
            }

            if (plan == null)
            {
                return; // the connector is busy reading Tally; the next tick tries again
            }

            if (plan.Party == null)
            {
                Say($"{row.Ref} is waiting for Accept: Tally has no ledger called {entry.Party}.", true);
                return;
            }
        }

        // The plan, or null for money entries, is passed on so the post uses the number and ledger
        // just worked out.
        var result = await _engine.PostEntryAsync(row.CompanyName, entry, CancellationToken.None, plan);
        if (result.Ok)
        {
            // The decision is recorded only on success. A refusal leaves the entry pending and
            // logs the error as an ERROR line.
            _store.DecidePhoneEntry(row.Id, true, result.VoucherNumber, "");
            // The Replace collapses the double space left when Kind is empty: "as  12" becomes "as
            // 12".
            Say($"{row.Ref} went into Tally by itself as {entry.Kind} {result.VoucherNumber}.".Replace("  ", " "));
        }
        else
        {
            Say($"{row.Ref} is waiting for Accept: Tally refused it ({result.Error}).", true);
        }
    }

    /// <summary>How long ago the store stamped this row, which SQLite writes in UTC.</summary>
    private static TimeSpan Age(string storeTimestamp)
        => DateTime.TryParse(storeTimestamp, CultureInfo.InvariantCulture,
               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)
            ? DateTime.UtcNow - utc
            : TimeSpan.Zero;

    /// <summary>
    /// Accept or reject the selected phone entry. Accepting posts it into Tally through the connector's own posting
    /// path, and the entry is marked posted under its Tally number.
    /// </summary>
    private async Task DecideEntryAsync(bool accept)
    {
        // The decision acts on the list's current selection, which ShowDetail keeps in step with
        // _detailRow.
        if (_entries.SelectedItems.Count == 0)
        {
            return;
        }

        // Every list item is built with its row id as the Tag, so the cast is never given null
        // here.
        var id = (string)_entries.SelectedItems[0].Tag!;
        if (_posting.Contains(id))
        {
            return; // the ledger is already taking it; pressing again must not post it twice
        }

        // If the entry was decided meanwhile, by auto-post or another path, the list is rebuilt so
        // it shows that, and nothing else happens.
        var row = _store.PhoneEntry(id);
        if (row == null || row.Status != "pending")
        {
            _entriesSeen = -1;
            RefreshEntries();
            return;
        }

        var entry = TryParseEntry(row.Payload);
        // A payload that cannot be parsed is rejected immediately with a fixed reason, whichever
        // button was pressed.
        if (entry == null)
        {
            _store.DecidePhoneEntry(id, posted: false, "", "The entry could not be read on the PC.");
            Say("Phone entry " + row.Ref + " rejected: unreadable.", isError: true);
            _entriesSeen = -1;
            RefreshEntries();
            return;
        }

        if (!accept)
        {
            // The id is held while the reason is typed, because the watch timer ticks behind the
            // box and the auto-post would otherwise post the entry being rejected.
            _posting.Add(id);
            // InputBox is modal and pre-filled with a default reason. Cancel returns an empty
            // string, which leaves the entry pending.
            var reason = Microsoft.VisualBasic.Interaction.InputBox(
                "Why is this entry not going into Tally?\n\n" +
                $"{entry.Summary}, {entry.Amount:N2} dated {FriendlyDate(entry.Date)}.\n\n" +
                "The phone will show your reason.", "Reject entry", "Not correct; please re-enter.");
            _posting.Remove(id);
            if (string.IsNullOrWhiteSpace(reason))
            {
                return;
            }

            _store.DecidePhoneEntry(id, posted: false, "", reason.Trim());
            Say("Phone entry " + row.Ref + " rejected: " + reason.Trim());
            _entriesSeen = -1;
            RefreshEntries();
            return;
        }

        // The id is claimed before any await, so the auto-post skips it and EnableDecide keeps
        // both buttons off until the finally block releases it.
        _posting.Add(id);
        EnableDecide(false);
        _entriesSeen = -1;
        RefreshEntries(); // the row says "going into Tally…" while Tally does its few seconds
        try
        {
            await AcceptEntryAsync(row, entry);
        }
        finally
        {
            _posting.Remove(id);
            _entriesSeen = -1;
            RefreshEntries();
        }
    }

    private async Task AcceptEntryAsync(Store.PhoneEntryRow row, PhoneEntry entry)
    {
        var id = row.Id;
        SalesPlan? plan = null;
        if (!entry.IsMoney)
        {
            // The plan already fetched for the shown entry is reused. An Accept pressed before
            // that fetch finished asks Tally again.
            plan = _plan; // what the right-hand column already worked out, if it has
            if (plan == null)
            {
                Say($"Asking Tally for the next number and the buyer's details for {row.Ref}…");
            }

            try
            {
                plan ??= await _engine.PlanSalesAsync(row.CompanyName, entry, CancellationToken.None);
            }
            catch (TallyRequestException exception)
            {
                Say("Tally did not answer for " + row.Ref + ": " + exception.Message, isError: true);
                MessageBox.Show(this, App.Scrub("Tally did not answer:\n\n" + exception.Message +
                    "\n\nThe entry stays waiting. Open Tally with " + row.CompanyName + " and press Accept again."),
                    "Accept into Tally", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (plan == null)
            {
                Say("The connector is busy reading Tally; press Accept again in a minute.", isError: true);
                return;
            }

            // A missing buyer ledger does not stop the post outright: the operator may still send
            // it, so that Tally's own refusal can become the rejection reason.
            if (plan.Party == null)
            {
                var proceed = MessageBox.Show(this,
                    "Tally has no ledger called “" + entry.Party + "”.\n\n" +
                    "Post it anyway? Tally will refuse the entry, and its reason can then be sent to the phone.",
                    "Accept into Tally", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (proceed != DialogResult.Yes)
                {
                    Say($"Phone entry {row.Ref} left waiting: Tally has no ledger called {entry.Party}.");
                    return;
                }
            }

            // The numbers are compared case-insensitively, so "S/104" and "s/104" count as the
            // same. A number typed on the phone skips this check altogether.
            var expected = entry.ExpectedNumber.Trim();
            if (entry.ChosenNumber.Trim().Length == 0 && expected.Length > 0 && plan.Number.Length > 0
                && !string.Equals(expected, plan.Number, StringComparison.OrdinalIgnoreCase))
            {
                var question = $"The phone made this invoice as {expected}.\n\n" +
                    $"Tally is now on {plan.Number} for {plan.VoucherType}, so that is the number it would be given.\n\n" +
                    $"Check in Tally that this invoice is not already there as {expected}.\n\n" +
                    $"Post it as {plan.Number}?";
                if (MessageBox.Show(this, App.Scrub(question), "The number has changed",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    Say($"Phone entry {row.Ref} left waiting: it was made as {expected}, Tally is on {plan.Number}.");
                    return;
                }
            }
        }

        Say($"Posting phone entry {row.Ref} ({entry.Summary}) into Tally…");
        var result = await _engine.PostEntryAsync(row.CompanyName, entry, CancellationToken.None, plan);
        if (result.Ok)
        {
            _store.DecidePhoneEntry(id, posted: true, result.VoucherNumber, "");
            Say($"Posted into Tally as {entry.Kind} {result.VoucherNumber}.".Replace("  ", " "));
        }
        else
        {
            Say("Tally refused phone entry " + row.Ref + ": " + result.Error, isError: true);
            // On refusal the entry stays pending unless the operator agrees to send Tally's error
            // to the phone as the rejection reason.
            if (MessageBox.Show(this, "Tally did not take this entry:\n\n" + result.Error + "\n\nSend this reason to the phone as a rejection?",
                "Entry refused", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _store.DecidePhoneEntry(id, posted: false, "", result.Error);
            }
        }
    }

    /// <summary>
    /// Errors go to the program log before the disposed check, so they are still recorded after the
    /// window has gone. Each line is stamped with local HH:mm:ss.
    /// </summary>
    private void Say(string message, bool isError = false)
    {
        var line = string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss}  {1}{2}", DateTime.Now, message, Environment.NewLine);
        if (isError)
        {
            App.Log("ERROR " + message);
        }

        if (IsDisposed || _log.IsDisposed)
        {
            return;
        }

        // Calls from another thread are re-posted to the text box's thread with BeginInvoke and
        // are not waited for.
        if (_log.InvokeRequired)
        {
            _log.BeginInvoke(new Action(() => Say(message)));
            return;
        }

        _log.AppendText(line);
    }

    /// <summary>
    /// The label is written on its own thread. Calls from elsewhere are queued with BeginInvoke,
    /// and a disposed label is left alone.
    /// </summary>
    private static void Set(Label label, string text, Color colour)
    {
        if (label.IsDisposed)
        {
            return;
        }

        if (label.InvokeRequired)
        {
            label.BeginInvoke(new Action(() => Set(label, text, colour)));
            return;
        }

        label.Text = text;
        label.ForeColor = colour;
    }

    /// <summary>
    /// The order matters: ping Tally, fill the company list, read the licence for the first
    /// company, compare serials, then show the relay state. Test Tally stays disabled until it
    /// finishes, and any exception ends it with a log line.
    /// </summary>
    private async Task FirstLookAsync()
    {
        _testButton.Enabled = false;
        try
        {
            ShowPhoneCount();
            Set(_syncValue, _lastSyncAt == null ? "not yet" : Ago(_lastSyncAt.Value), Muted);

            Set(_tallyValue, "checking…", Muted);
            var up = await _engine.Tally.PingAsync();
            if (!up)
            {
                Set(_tallyValue, "not answering", Bad);
                Set(_licenceValue, "unknown", NavyMuted);
                Say("Tally is not answering. Open Tally, then F1 > Settings > Connectivity and set \"TallyPrime acts as\" to Both on port 9000.", isError: true);
                return;
            }

            // The port shown is the one in the configured TallyUrl. With port 9000 the pill reads
            // "answering on 9000" in Good.
            Set(_tallyValue, "answering on " + new Uri(_config.TallyUrl).Port, Good);

            await LoadCompaniesAsync();

            // The serial comes from Tally; the one saved with the login is only the fallback when Tally's own
            // report cannot be had.
            var looking = _config.Companies.FirstOrDefault() ?? (_companies.Items.Count > 0 ? _companies.Items[0].ToString() : null);
            var licence = await _engine.ReadLicenceAsync(looking);
            if (licence == null)
            {
                Set(_licenceValue, _config.Login?.Serial is { Length: > 0 } loginSerial ? "Serial " + loginSerial : "could not read", NavyWarn);
                App.Log("licence: Tally did not answer the licence report; showing the serial from the login");
            }
            else if (licence.IsEducational)
            {
                Set(_licenceValue, "Educational (" + licence.SerialNumber + ")", NavyWarn);
                Say("Tally is in educational mode. Syncing still works, but the serial it reports is the one from its last activation, so it is not proof of a licence.");
            }
            else
            {
                Set(_licenceValue, licence.Edition + " · " + licence.SerialNumber, NavyGood);
            }

            var login = _config.Login;
            if (login != null && licence != null)
            {
                // Only the digits of Tally's serial are compared with the login's serial. A serial
                // with no digits, or a failed licence read, never causes a lock here.
                var fromTally = CustomerLogin.Digits(licence.SerialNumber);
                if (fromTally is { Length: > 0 } && fromTally != login.Serial)
                {
                    Lock($"Tally reports serial {licence.SerialNumber}, but this PC is logged in for serial {login.Serial}. " +
                         "Press Change login and log in with the details for this serial.");
                }
            }

            ShowRelayState();
        }
        catch (Exception exception)
        {
            Say(exception.Message, isError: true);
        }
        finally
        {
            _testButton.Enabled = true;
        }
    }

    /// <summary>Ask the customer to log in and remember the answer. False when they chose not to, or did not get through.</summary>
    private bool ShowLoginDialog()
    {
        // The third argument tells the dialog whether a login already exists. The dialog is
        // disposed on every path through the using declaration.
        using var dialog = new LoginForm(_config, _engine, _config.Login != null);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null)
        {
            return false;
        }

        var login = dialog.Result;
        Say($"Login successful: {login.UserName} ({login.Email}), Tally serial {login.Serial}" +
            (login.ExpiresOn == null ? "." : login.IsTrial ? ". Free month ends on " + CustomerLogin.Friendly(login.ExpiresOn) + "." : ". Validity expires on " + CustomerLogin.Friendly(login.ExpiresOn) + "."));
        _loginCheckedAt = DateTime.UtcNow;
        ShowLoginState();
        // A successful login clears any lock, restarts the timers and the link, and then tells the
        // link about the new login.
        Unlock();
        _link.AnnounceLogin();
        return true;
    }

    private void ShowLoginState()
    {
        var login = _config.Login;
        if (login == null)
        {
            Set(_loginValue, "not logged in", NavyBad);
            Set(_expiryValue, "—", NavyMuted);
            Set(_nameValue, "—", Muted);
            Set(_phoneValue, "—", Muted);
            _loginButton.Text = "Log in";
            return;
        }

        _loginButton.Text = "Change login";
        // Name and phone show in Good when the login holds them, and as a muted dash when they are
        // empty.
        Set(_nameValue, login.UserName.Length > 0 ? login.UserName : "—", login.UserName.Length > 0 ? Good : Muted);
        Set(_phoneValue, login.UserPhone.Length > 0 ? login.UserPhone : "—", login.UserPhone.Length > 0 ? Good : Muted);
        var account = login.Flavour.Length > 0 ? login.Email + "  ·  " + login.Flavour : login.Email;
        // While locked, the account line is turned red and points the operator to the log, where
        // Lock wrote its reason.
        if (_locked)
        {
            Set(_loginValue, account + " · refused, see the log", NavyBad);
        }
        else
        {
            Set(_loginValue, account, NavyGood);
        }

        if (login.ExpiresOn == null)
        {
            Set(_expiryValue, "no expiry date", NavyMuted);
            return;
        }

        if (login.ExpiredToday)
        {
            Set(_expiryValue, "expired on " + CustomerLogin.Friendly(login.ExpiresOn), NavyBad);
            return;
        }

        // Twelve days left gives "valid till …  ·  12 days left" in NavyWarn, and one day gives "1
        // day left". More than 30 days, or a date that cannot be parsed (−1), shows the plain date
        // in NavyGood.
        var days = DaysUntil(login.ExpiresOn);
        var kind = login.IsTrial ? "free month till" : "valid till";
        var date = kind + " " + CustomerLogin.Friendly(login.ExpiresOn);
        if (days is >= 0 and <= 30)
        {
            Set(_expiryValue, $"{date}  ·  {days} day{(days == 1 ? "" : "s")} left", NavyWarn);
        }
        else
        {
            Set(_expiryValue, date, NavyGood);
        }
    }

    /// <summary>Once a day, and at start-up: check this login's saved serial and key with the server again.</summary>
    private async Task RecheckLoginAsync()
    {
        var login = _config.Login;
        if (login == null)
        {
            return;
        }

        // The check time is set before the server call, so the sync timer does not start another
        // recheck while this one is still waiting.
        _loginCheckedAt = DateTime.UtcNow;
        if (login.ExpiredToday)
        {
            Lock(login.ExpiredMessage);
        }

        // An empty key cannot be checked with the server, so the window locks and no request is
        // sent.
        if (login.Key.Length == 0)
        {
            Lock("The saved activation key does not open on this PC (it was saved on another one, or the file is damaged). Press Change login and log in again.");
            return;
        }

        // The result is one of three kinds. Ok replaces and saves the login, Refused locks the
        // window, and Unreachable keeps the last saved answer.
        switch (await Licensing.LoginAsync(_config, login.Serial, login.Email, login.Key))
        {
            case LoginResult.Ok ok:
                _config.Login = ok.Login;
                // A failed save is logged and otherwise ignored. The new login is still used for
                // the rest of this run.
                try { _config.Save(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    App.Log("login: could not save: " + exception.Message);
                }

                // An Ok answer unlocks the window only if it was locked and the refreshed login
                // has not expired today.
                if (_locked && !ok.Login.ExpiredToday)
                {
                    Unlock();
                }
                ShowLoginState();
                break;
            case LoginResult.Refused refused:
                App.Log("login: refused on re-check (" + (refused.Expired ? "expired" : "not a customer") + ")");
                Lock(refused.MessageWithContact);
                break;
            case LoginResult.Unreachable unreachable:
                App.Log("login: could not re-check - " + unreachable.Message + "; carrying on with the last answer");
                ShowLoginState();
                break;
        }
    }

    /// <summary>Stop syncing and serving the phones until the login is put right.</summary>
    private void Lock(string message)
    {
        // Callers off the form's thread are re-posted with BeginInvoke, because Lock touches
        // timers, buttons and labels.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Lock(message)));
            return;
        }

        // Everything is stopped on every call, but the log line and the message box appear only on
        // the first call of a locked spell.
        var firstTime = !_locked;
        _locked = true;
        _timer.Enabled = false;
        _watch.Enabled = false;
        _syncButton.Enabled = false;
        EnableDecide(false);
        _link.StopAsync(); // not awaited: the window must not wait on the connection closing
        ShowLoginState();
        if (firstTime)
        {
            Say(message.Replace("\n\n", " ").Replace("\n", " "), isError: true);
            MessageBox.Show(this, message, "PrimePlus login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Unlock rebuilds the list, restarts the link if it is stopped, re-enables both timers under
    /// the same WatchSeconds rule as start-up, and refreshes the login and relay labels.
    /// </summary>
    private void Unlock()
    {
        _locked = false;
        _syncButton.Enabled = true;
        _entriesSeen = -1;
        RefreshEntries();
        // The link is started only when it is Stopped, so unlocking never starts a second
        // connection alongside one still connecting.
        if (_config.IsSetUp && _link.State == RelayState.Stopped)
        {
            _link.Start();
        }

        _timer.Enabled = true;
        _watch.Enabled = _config.WatchSeconds > 0;
        ShowLoginState();
        ShowRelayState();
    }

    private void ShowRelayState()
    {
        // The tray text is only updated on the form's own thread; from the connection's thread it keeps its last text.
        if (!IsDisposed && !InvokeRequired)
        {
            UpdateTrayText();
        }

        // Each link state has its own text. Disconnected shows the link's last error after
        // App.Scrub, or "no answer" when there is none.
        switch (_link.State)
        {
            case RelayState.Connected:
                Set(_relayValue, "connected", Good);
                break;
            case RelayState.Connecting:
                Set(_relayValue, "connecting…", Muted);
                break;
            case RelayState.Disconnected:
                Set(_relayValue, App.Scrub("not reachable: " + (_link.LastError ?? "no answer")), Bad);
                break;
            default:
                // Stopped reads according to the lock and set-up state.
                Set(_relayValue, _locked ? "not serving - log in first" : _config.IsSetUp ? "not connected" : "log in first", Muted);
                break;
        }
    }

    private async Task LoadCompaniesAsync()
    {
        try
        {
            var companies = await _engine.ListCompaniesAsync();
            // The handler is detached while the list is refilled, so ticking the saved companies
            // does not write them back to the config and save it for every item.
            _companies.ItemCheck -= OnCompanyChecked;
            _companies.Items.Clear();
            foreach (var company in companies)
            {
                var index = _companies.Items.Add(company.Name);
                _companies.SetItemChecked(index, _config.Companies.Contains(company.Name));
            }

            _companies.ItemCheck += OnCompanyChecked;

            // An empty list is reported in the log. The companies already ticked in the config are
            // kept as they are.
            if (companies.Count == 0)
            {
                Say("Tally has no company open. Open one and press Reload from Tally.");
            }
        }
        catch (TallyRequestException exception)
        {
            Say(exception.Message, isError: true);
        }
    }

    private void OnCompanyChecked(object? sender, ItemCheckEventArgs e)
    {
        // The index comes from the event, and the item's text is the company name added by
        // LoadCompaniesAsync.
        var name = _companies.Items[e.Index].ToString();
        if (name == null)
        {
            return;
        }

        if (e.NewValue == CheckState.Checked)
        {
            // The Contains check keeps the config list free of duplicate names. The config is
            // saved on every click.
            if (!_config.Companies.Contains(name))
            {
                _config.Companies.Add(name);
            }
        }
        else
        {
            _config.Companies.Remove(name);
        }

        _config.Save();
    }

    /// <summary>
    /// How many phones are registered. A failure here is logged and leaves the count blank, because this is a
    /// nicety rather than something a run decides.
    /// </summary>
    private void ShowPhoneCount()
    {
        // The count comes from the store's device list: 0, 1 and more each have their own wording.
        // A failure blanks the label instead of stopping the first look.
        try
        {
            var count = _store.Devices().Count;
            _pairedCount.Text = count switch { 0 => "no phones registered yet", 1 => "1 phone registered", _ => $"{count} phones registered" };
        }
        catch (Exception exception)
        {
            _pairedCount.Text = string.Empty;
            App.Log("could not count registered phones: " + exception.Message);
        }
    }

    private async Task SyncAsync(bool automatic)
    {
        // Only one sync runs at a time. An automatic tick that finds one running, or finds the
        // window locked, returns without a log line.
        if (_running != null)
        {
            if (!automatic)
            {
                Say("A sync is already running.");
            }

            return;
        }

        if (_locked)
        {
            if (!automatic) { Say("Log in first.", isError: true); }
            return;
        }

        if (!_config.IsSetUp)
        {
            Say("Log in first — no phone can read the books until this PC has.", isError: true);
            return;
        }
        if (_config.Companies.Count == 0)
        {
            Say("Tick at least one company first.", isError: true);
            return;
        }

        // The token source lives in _running until the finally block, which is how other methods
        // can tell a sync is in progress and how closing can cancel it.
        _running = new CancellationTokenSource();
        _syncButton.Enabled = false;
        _syncButton.Text = "Syncing…";
        try
        {
            // The Progress object is created on the form's thread, so its callback runs there.
            // Errors go to the window's log, and other messages only to the program log.
            var progress = new Progress<SyncProgress>(p =>
            {
                if (p.IsError)
                {
                    Say(p.Message, isError: true);
                }
                else
                {
                    App.Log(p.Message);
                }
            });

            var results = await _engine.RunAsync(progress, _running.Token);
            foreach (var result in results.Where(r => r.Ok))
            {
                Say($"{result.Company} · synced");
            }

            // With three companies and two synced, the last-sync time is set and then overwritten
            // by "2 of 3 companies" in Warn. With none synced only that warning is shown.
            var okCount = results.Count(r => r.Ok);
            if (okCount > 0)
            {
                _lastSyncAt = DateTime.Now;
                Set(_syncValue, Ago(_lastSyncAt.Value), Good);
            }
            if (results.Any(r => !r.Ok))
            {
                Set(_syncValue, $"{okCount} of {results.Count} companies", Warn);
            }

            UpdateTrayText();
        }
        catch (OperationCanceledException)
        {
            Say("Sync stopped.");
        }
        catch (Exception exception)
        {
            Say(exception.Message, isError: true);
        }
        finally
        {
            // The source is disposed and cleared whatever the outcome. The Sync button is
            // re-enabled only when the window is not locked.
            _running.Dispose();
            _running = null;
            if (!IsDisposed)
            {
                if (!_locked)
                {
                    _syncButton.Enabled = true;
                    _syncButton.Text = "Sync now";
                    _timer.Enabled = true;
                }
                else
                {
                    _syncButton.Text = "Sync now";
                }
            }
        }
    }

    /// <summary>Ask the engine whether anything in the watched companies has changed in Tally, and report those it has updated.</summary>
    private async Task WatchTickAsync()
    {
        // The watch also stays quiet during a full sync, because both would read the same
        // companies from Tally.
        if (_locked || _watching || _running != null || !_config.IsSetUp || _config.Companies.Count == 0)
        {
            return;
        }

        _watching = true;
        try
        {
            // Only companies the engine reports as changed and updated come back. Each one is
            // logged and moves the last-sync time forward.
            var results = await _engine.WatchAsync();
            foreach (var result in results)
            {
                App.Log($"{result.Company}: changed in Tally - {result.Message}");
                Say($"{result.Company} · updated");
                _lastSyncAt = DateTime.Now;
                Set(_syncValue, Ago(_lastSyncAt.Value), Good);
            }
        }
        catch (Exception exception)
        {
            Say(exception.Message, isError: true);
        }
        finally
        {
            _watching = false;
        }
    }

    /// <summary>
    /// The result is the number of whole calendar days from today's local date to the given date. A
    /// past date gives a negative number, and text that does not parse as yyyy-MM-dd gives −1.
    /// </summary>
    private static int DaysUntil(string iso)
    {
        if (!DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return -1;
        }

        return date.DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber;
    }

    private static string Ago(DateTime at)
    {
        // Half a minute reads "just now", one minute reads "1 minute ago" and 45 minutes reads "45
        // minutes ago". From 60 minutes on it shows the clock time instead.
        var minutes = (int)(DateTime.Now - at).TotalMinutes;
        return minutes < 1 ? "just now"
            : minutes >= 60 ? at.ToString("HH:mm", CultureInfo.InvariantCulture)
            : minutes == 1 ? "1 minute ago" : $"{minutes} minutes ago";
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Closing the window would stop serving every phone, so a close by the user only puts it away. The tray
        // menu's Quit, and Windows shutting down, are the genuine reasons to let it go.
        if (!_quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        // Keep the size and the maximised state for the next start. RestoreBounds is the normal position when the
        // window is minimised or maximised.
        try
        {
            // Bounds are used only in the normal state. For a minimised or maximised window,
            // RestoreBounds gives the normal size to keep.
            var position = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _config.WindowMaximised = WindowState == FormWindowState.Maximized;

            // Sizes below the minimum are not stored, so a small size never replaces a good one.
            // OnLoad ignores such sizes anyway.
            if (position.Width >= MinimumSize.Width && position.Height >= MinimumSize.Height)
            {
                _config.WindowWidth = position.Width;
                _config.WindowHeight = position.Height;
            }

            _config.Save();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            App.Log("could not keep the window size: " + exception.Message); // not worth stopping the close for
        }

        // This check runs after the size is saved, so answering No keeps the window open with its
        // size already stored.
        if (_running != null)
        {
            var answer = MessageBox.Show("A sync is still running. Close anyway?\n\nTally will be left alone; the data read so far simply will not be kept.",
                "Still syncing", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }

            // Cancelling the token stops the sync, and the window then closes without waiting for
            // it to finish.
            _running.Cancel();
        }

        _link.StateChanged -= ShowRelayState; // the connection may outlive this window while it closes
        _link.StopAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tray icon is hidden before it is disposed, and the timers and any sync token
            // source are released together with the form.
            _tray.Visible = false; // or it outlives the process as a ghost until somebody points at it
            _tray.Dispose();
            _timer.Dispose();
            _watch.Dispose();
            _running?.Dispose();
        }

        base.Dispose(disposing);
    }
}
