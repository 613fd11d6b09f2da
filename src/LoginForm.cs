/*
 * Shows a fixed-size dialog with two panels, register and key, placed at the same spot under a
 * navy header, and a footer with Cancel, a terms link and two status lines. Show makes one panel
 * visible at a time. Once the form is on screen, a relay check runs alongside a Tally query that
 * fills blank serial and email boxes from the licence. Registering checks the four fields and
 * calls Licensing.RegisterAsync, then moves to the key panel. Logging in reads the register
 * panel's serial and email, calls Licensing.LoginAsync and, on success, saves the login to Config
 * and closes with OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TallyConnector.Relay;
using TallyConnector.Tally;

namespace TallyConnector;

/// <summary>
/// The front door. Shown when the connector is not logged in, and on demand from Settings.
///
/// Two routes, because the two things a customer needs to do are different things:
///   - Register, when this is new: name, phone, and the serial and email the Tally licence is
///     registered with. The server checks the pair and emails the activation key to that address.
///   - Log in, when this is set up: the key, plus the serial and email that are already there.
///
/// Serial and email are never asked for on the login page. They come from the registration,
/// and Tally can say what the serial is besides.
/// </summary>
public sealed class LoginForm : Form
{
    /// <summary>
    /// Side margin and the Cancel button height. At the design width of 620, Inner is 620 - 36 - 36
    /// = 548, the width of every full-width control.
    /// </summary>
    const int Side = 36;

    /// <summary>
    /// Colours used by the layout helpers and status lines. Muted is also the starting colour of
    /// _tallyStatus, and the catch in FillFromTallyAsync tests for it to see whether the ping stage
    /// was reached.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(28, 32, 38);
    static readonly Color Navy = Color.FromArgb(22, 51, 94);
    static readonly Color Muted = Color.FromArgb(104, 112, 124);
    static readonly Color Good = Color.FromArgb(22, 124, 72);
    static readonly Color Bad = Color.FromArgb(176, 42, 42);
    static readonly Color Warn = Color.FromArgb(166, 108, 16);
    static readonly Color Link = Color.FromArgb(31, 95, 214);
    static readonly Color Field = Color.FromArgb(247, 248, 250);
    static readonly Color Line = Color.FromArgb(214, 219, 226);

    /// <summary>
    /// _config is passed to every Licensing call and receives the new login. _engine provides the
    /// Tally ping and the licence read.
    /// </summary>
    private readonly Config _config;
    private readonly SyncEngine _engine;

    /// <summary>What was logged in; null when the form was cancelled.</summary>
    public CustomerLogin? Result { get; private set; }

    /// <summary>
    /// Register panel controls. _serial and _email are also read by Show and LoginClickedAsync,
    /// because the key panel has no boxes of its own for them.
    /// </summary>
    private readonly Panel _registerPanel = new();
    private readonly TextBox _name = new(), _phone = new(), _serial = new(), _email = new();
    private readonly Label _fromTally = new(), _registerStatus = new();
    private readonly Button _register = new();
    private readonly LinkLabel _toKey = new();

    /// <summary>
    /// Key panel controls. _keyFor repeats the serial and email that the key will be checked
    /// against.
    /// </summary>
    private readonly Panel _keyPanel = new();
    private readonly Label _keyFor = new(), _keyStatus = new();
    private readonly TextBox _key = new();
    private readonly Button _login = new();
    private readonly LinkLabel _toRegister = new();

    /// <summary>
    /// Footer controls. They are added to the form, not to a panel, so they stay visible whichever
    /// panel is shown.
    /// </summary>
    private readonly Button _cancel = new();
    private readonly Label _tallyStatus = new(), _relayStatus = new();

    /// <summary>
    /// startWithKey chooses the panel that opens first. Either panel can switch to the other
    /// through its link.
    /// </summary>
    public LoginForm(Config config, SyncEngine engine, bool startWithKey)
    {
        _config = config;
        _engine = engine;

        Text = "PrimePlus login";
        // All the pixel numbers below assume 96 DPI, and the form scales them on screens with a
        // higher DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Icon = Program.AppIcon;
        ClientSize = new Size(620, 640);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10.5f);
        ForeColor = Ink;

        var header = BuildHeader();
        Controls.Add(header);
        // Both panels start at the header's bottom edge, so they overlap exactly and visibility
        // alone decides which one is seen.
        BuildRegister(header.Bottom);
        BuildKey(header.Bottom);

        _cancel.Text = "Cancel"; _cancel.Size = new Size(110, Side);
        // Cancel sits in the 64-pixel strip that both panels leave free at the bottom,
        // right-aligned to the margin: x = 620 - 36 - 110 = 474.
        _cancel.Location = new Point(ClientSize.Width - Side - 110, ClientSize.Height - 56);
        _cancel.FlatStyle = FlatStyle.System;
        // Closing this way leaves Result null, which callers read as a cancelled form.
        _cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(_cancel);
        CancelButton = _cancel;

        // The Tally line sits 58 pixels above the bottom, and the relay line is one font height
        // plus 2 below it. The width is Inner - 130 = 418, so the text ends at 454, 20 pixels
        // short of Cancel.
        foreach (var (label, y) in new[] { (_tallyStatus, ClientSize.Height - 58),
                                           (_relayStatus, ClientSize.Height - 58 + Font.Height + 2) })
        {
            label.AutoSize = false;
            label.Size = new Size(Inner - 130, Font.Height + 2);
            label.Location = new Point(Side, y);
            label.ForeColor = Muted;
            label.Font = new Font("Segoe UI", 9.5f);
            Controls.Add(label);
        }
        _tallyStatus.Text = "Tally: checking…"; _relayStatus.Text = "Relay: checking…";

        var terms = new LinkLabel
        {
            Text = "Terms of use",
            LinkColor = Link,
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
        };
        // Right-aligned to the margin just above Cancel, using the preferred size measured for the
        // auto-sized text.
        terms.Location = new Point(ClientSize.Width - Side - terms.PreferredWidth,
                                   ClientSize.Height - 56 - terms.PreferredHeight - 6);
        terms.LinkClicked += (_, _) => { using var dialog = new TermsForm(); dialog.ShowDialog(this); };
        Controls.Add(terms);
        // The link's top lies above the panels' bottom edge (640 - 64 = 576), so it is brought
        // forward to draw over the panel.
        terms.BringToFront();

        // A remembered login pre-fills the four register boxes, and Tally later fills only the
        // boxes still empty. The key box is never pre-filled.
        var previous = _config.Login;
        if (previous != null)
        {
            _name.Text = previous.UserName; _phone.Text = previous.UserPhone;
            _serial.Text = previous.Serial; _email.Text = previous.Email;
        }

        Show(startWithKey ? _keyPanel : _registerPanel);
        // The relay check is started and not awaited, so it runs alongside the awaited Tally read
        // and each status line updates when its own answer arrives.
        Shown += async (_, _) => { _ = ShowRelayAsync(); await FillFromTallyAsync(); };
    }

    private async Task ShowRelayAsync()
    {
        var (ok, message) = await Licensing.RelayReachableAsync(_config);
        // The form may have been closed while the check was pending, so no label is touched after
        // disposal.
        if (IsDisposed) return;
        _relayStatus.ForeColor = ok ? Good : Bad;
        _relayStatus.Text = $"Relay: {message}";
    }

    // ------------------------------------------------------------------ layout

    private Control BuildHeader()
    {
        // The bar's height comes from its text: brand at y 16, the tagline 2 pixels below the
        // brand's preferred height, and the bar 18 pixels below the tagline.
        var bar = new Panel { Location = new Point(0, 0), Width = ClientSize.Width, BackColor = Navy };
        var brand = new Label
        {
            Text = "PrimePlus",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 19f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(32, 16),
        };
        var tagline = new Label
        {
            Text = "Tally connector  ·  Northwind Ledger Works",
            ForeColor = Color.FromArgb(188, 206, 232),
            AutoSize = true,
            Location = new Point(35, brand.Top + brand.PreferredHeight + 2),
        };
        bar.Height = tagline.Top + tagline.PreferredHeight + 18;
        bar.Controls.Add(brand);
        bar.Controls.Add(tagline);
        return bar;
    }

    private int Inner => ClientSize.Width - Side - Side;

    private static Label Heading(string text, int y) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", 15f, FontStyle.Bold),
        AutoSize = true,
        Location = new Point(Side, y),
    };

    /// <summary>
    /// The height is fixed to the given number of lines and the text wraps within Inner. Callers
    /// move y by Font.Height times the same count plus 18, so the next row clears it.
    /// </summary>
    private Label Lead(string text, int y, int lines) => new()
    {
        Text = text,
        ForeColor = Muted,
        AutoSize = false,
        Size = new Size(Inner, Font.Height * lines + 4),
        Location = new Point(Side, y),
    };

    /// <summary>
    /// Small upper-case caption placed above a field.
    /// </summary>
    private static Label Caption(string text, int y, int x) => new()
    {
        Text = text.ToUpperInvariant(),
        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
        ForeColor = Muted,
        AutoSize = true,
        Location = new Point(x, y),
    };

    /// <summary>
    /// Gives every text box the same 32-pixel height and fill. mono switches to a fixed-width font
    /// for digit fields.
    /// </summary>
    private static void StyleBox(TextBox box, int x, int y, int width, bool mono = false)
    {
        box.Location = new Point(x, y);
        box.Size = new Size(width, 32);
        box.BackColor = Field;
        box.BorderStyle = BorderStyle.FixedSingle;
        if (mono) box.Font = new Font("Consolas", 12f);
    }

    /// <summary>
    /// Gives a button the filled navy look at a fixed 40-pixel height. Both panels use it for their
    /// main button.
    /// </summary>
    private static void StylePrimary(Button button, string text, int x, int y, int width)
    {
        button.Text = text;
        button.Size = new Size(width, 40);
        button.Location = new Point(x, y);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Navy;
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// y is a running cursor down the panel, and each row adds its own height and gap before the
    /// next row is placed.
    /// </summary>
    private void BuildRegister(int top)
    {
        var p = _registerPanel;
        p.Location = new Point(0, top);
        // The panel stops 64 pixels above the bottom so the footer controls are not covered.
        p.Size = new Size(ClientSize.Width, ClientSize.Height - top - 64);

        int y = 22;
        p.Controls.Add(Heading("Register this PC", y)); y += 40;
        p.Controls.Add(Lead("Your name and number, and the details your Tally licence is registered " +
            "with. An activation key is then emailed to that address - it is the password for this PC " +
            "and for the phones. New to PrimePlus? Press Register and the first month is offered free.",
            y, 3));
        y += Font.Height * 3 + 18;

        // Two columns with a 20-pixel gap. At Inner 548, half = (548 - 20) / 2 = 264 and the right
        // column starts at 36 + 264 + 20 = 320.
        int half = (Inner - 20) / 2, right = Side + half + 20;

        p.Controls.Add(Caption("Your name", y, Side));
        p.Controls.Add(Caption("Your phone number", y, right));
        StyleBox(_name, Side, y + 22, half); _name.MaxLength = 120;
        StyleBox(_phone, right, y + 22, half, mono: true); _phone.MaxLength = 30;
        p.Controls.Add(_name); p.Controls.Add(_phone);
        // The first row steps 74 and the second 62, because the second row is followed by the
        // single-line _fromTally hint rather than another field row.
        y += 74;

        p.Controls.Add(Caption("Tally serial number", y, Side));
        p.Controls.Add(Caption("Tally.NET account email", y, right));
        StyleBox(_serial, Side, y + 22, half, mono: true); _serial.MaxLength = 20;
        StyleBox(_email, right, y + 22, half); _email.MaxLength = 120;
        p.Controls.Add(_serial); p.Controls.Add(_email);
        y += 62;

        // FillFromTallyAsync rewrites this line with the outcome of the Tally read.
        _fromTally.AutoSize = false;
        _fromTally.Size = new Size(Inner, Font.Height + 4);
        _fromTally.Location = new Point(Side, y);
        _fromTally.ForeColor = Muted;
        _fromTally.Text = "Open Tally on this PC and the serial and email fill in on their own. Or type them in.";
        p.Controls.Add(_fromTally);
        y += Font.Height + 16;

        StylePrimary(_register, "Register and email me the key", Side, y, Inner);
        _register.Click += async (_, _) => await RegisterClickedAsync();
        p.Controls.Add(_register);
        y += 52;

        _registerStatus.AutoSize = false;
        // Four lines tall, because server messages can run to several lines.
        _registerStatus.Size = new Size(Inner, Font.Height * 4 + 4);
        _registerStatus.Location = new Point(Side, y);
        _registerStatus.ForeColor = Muted;
        p.Controls.Add(_registerStatus);
        y += Font.Height * 4 + 12;

        _toKey.Text = "Already have the activation key? Log in";
        _toKey.LinkColor = Link;
        _toKey.AutoSize = true;
        _toKey.Location = new Point(Side, y);
        _toKey.LinkClicked += (_, _) => Show(_keyPanel);
        p.Controls.Add(_toKey);

        Controls.Add(p);
    }

    /// <summary>
    /// Laid out with the same running y cursor as BuildRegister.
    /// </summary>
    private void BuildKey(int top)
    {
        var p = _keyPanel;
        p.Location = new Point(0, top);
        p.Size = new Size(ClientSize.Width, ClientSize.Height - top - 64);

        int y = 22;
        p.Controls.Add(Heading("Log in", y)); y += 40;
        p.Controls.Add(Lead(
            "Enter the activation key that was emailed to the registered address when this PC was " +
            "registered. It is never shown on screen; the phones register with the same key.", y, 2));
        y += Font.Height * 2 + 18;

        _keyFor.AutoSize = false;
        _keyFor.Size = new Size(Inner, Font.Height + 6);
        _keyFor.Location = new Point(Side, y);
        _keyFor.ForeColor = Ink;
        _keyFor.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        p.Controls.Add(_keyFor); y += Font.Height + 24;

        p.Controls.Add(Caption("Activation key", y, Side));
        _key.Location = new Point(Side, y + 24);
        _key.Size = new Size(Inner, 46);
        _key.BackColor = Field;
        _key.BorderStyle = BorderStyle.FixedSingle;
        _key.Font = new Font("Consolas", 20f, FontStyle.Bold);
        _key.TextAlign = HorizontalAlignment.Center;
        // MaxLength 12 allows more than the eight characters required. The eight-character check
        // in LoginClickedAsync applies to the output of Licensing.NormaliseKey, not to the raw
        // text. The mask keeps the key off the screen, and upper casing matches the capitals in
        // the mail.
        _key.MaxLength = 12;
        _key.UseSystemPasswordChar = true;
        _key.CharacterCasing = CharacterCasing.Upper;
        p.Controls.Add(_key);
        y += 78;

        p.Controls.Add(new Label
        {
            Text = "Eight letters and digits, as in the mail. O, 0, I and 1 are never used.",
            ForeColor = Muted,
            AutoSize = true,
            Location = new Point(Side, y),
        }); y += Font.Height + 16;

        StylePrimary(_login, "Log in", Side, y, Inner);
        _login.Click += async (_, _) => await LoginClickedAsync();
        p.Controls.Add(_login);
        y += 52;

        _keyStatus.AutoSize = false;
        _keyStatus.Size = new Size(Inner, Font.Height * 4 + 4);
        _keyStatus.Location = new Point(Side, y);
        _keyStatus.ForeColor = Muted;
        p.Controls.Add(_keyStatus);
        y += Font.Height * 4 + 12;

        _toRegister.Text = "Forgot the key, or not registered yet? Register with your details";
        _toRegister.LinkColor = Link;
        _toRegister.AutoSize = true;
        _toRegister.Location = new Point(Side, y);
        _toRegister.LinkClicked += (_, _) => Show(_registerPanel);
        p.Controls.Add(_toRegister);

        Controls.Add(p);
    }

    /// <summary>
    /// Whichever panel is passed becomes the only visible one, and Enter is rebound to that panel's
    /// main button.
    /// </summary>
    private void Show(Panel panel)
    {
        _registerPanel.Visible = ReferenceEquals(panel, _registerPanel);
        _keyPanel.Visible = ReferenceEquals(panel, _keyPanel);

        if (ReferenceEquals(panel, _keyPanel))
        {
            // Rebuilt on every switch from the current register boxes, so edits made there show up
            // here. With an empty serial box, it points back to the register panel instead.
            _keyFor.Text = _serial.Text.Trim().Length > 0
                ? $"Tally serial {CustomerLogin.Digits(_serial.Text)}   ·   {_email.Text.Trim()}"
                : "Serial and email come from the registration: press the link below to enter them.";
            AcceptButton = _login;
            _key.Focus();
        }
        else
        {
            AcceptButton = _register;
            _name.Focus();
        }
    }

    // ------------------------------------------------------------------ Tally

    private async Task FillFromTallyAsync()
    {
        _fromTally.Text = "Reading from Tally…";
        try
        {
            // One 12-second budget covers both the ping and the licence read.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            // The port is used only in the status text. A bad address makes this line throw before
            // any status is set.
            var port = new Uri(_config.TallyUrl).Port;
            if (!await _engine.Tally.PingAsync(cts.Token))
            {
                _tallyStatus.ForeColor = Bad;
                _tallyStatus.Text = $"Tally: not answering on {port}";
                _fromTally.Text = "Open Tally on this PC and the serial and email fill in on their own. Or type them in.";
                return;
            }
            _tallyStatus.ForeColor = Good;
            _tallyStatus.Text = $"Tally: answering on {port}";

            // The first configured company is used, or null when none is configured. It is passed
            // through unchanged.
            var company = _config.Companies.FirstOrDefault();
            var licence = await _engine.ReadLicenceAsync(company, cts.Token);
            var serial = licence?.SerialNumber.Trim() ?? string.Empty;
            // A serial made only of zeros counts as unread: "000000" trimmed of '0' is empty, so
            // the boxes are left alone.
            if (licence == null || serial.Length == 0 || serial.Trim('0').Length == 0)
            {
                _fromTally.Text = "Tally is open but has no company loaded, so the serial could not be " +
                    "read. Open a company, or type the details in.";
                return;
            }

            // Only empty fields are filled in; anything already entered or remembered is kept.
            if (_serial.Text.Trim().Length == 0) _serial.Text = serial;
            // The email is filled only when the box is blank and Tally actually reported one.
            if (_email.Text.Trim().Length == 0 && licence.AdminEmail.Trim().Length > 0)
                _email.Text = licence.AdminEmail.Trim();

            _fromTally.ForeColor = Good;
            _fromTally.Text = $"Serial and email filled in from Tally ({licence.Edition}).";
            // If the key panel is already showing, Show refreshes _keyFor with the serial and
            // email just filled in.
            if (_keyPanel.Visible) Show(_keyPanel);
        }
        catch (Exception)
        {
            // A malformed Tally address fails before the ping, so the status line still says
            // "checking"; it says the address is wrong instead.
            if (_tallyStatus.ForeColor == Muted) { _tallyStatus.ForeColor = Bad; _tallyStatus.Text = "Tally: not a usable address"; }
            // Whatever failed, the hint goes back to the default invitation to open Tally or type
            // the details.
            _fromTally.Text = "Open Tally on this PC and the serial and email fill in on their own. Or type them in.";
        }
    }

    // ------------------------------------------------------------------ register

    private async Task RegisterClickedAsync(bool trial = false)
    {
        // trial is false for a button press. It is true only on the retry after the user accepts
        // the free-month offer.
        var name = _name.Text.Trim();
        var phone = _phone.Text.Trim();
        // Only digits are kept, and the length checks count only digits: "98765-43210" has ten
        // digits and passes the phone check.
        var serial = CustomerLogin.Digits(_serial.Text);
        var email = _email.Text.Trim();

        if (name.Length == 0) { Status(_registerStatus, "Your name is needed.", Bad); return; }
        if (CustomerLogin.Digits(phone).Length < 10)
        { Status(_registerStatus, "Your phone number is needed, with at least ten digits.", Bad); return; }
        if (serial.Length < 6 || email.Length < 2)
        { Status(_registerStatus, "The Tally serial number and the account email are both needed.", Bad); return; }

        // The button stays disabled while the request is out, so a second click cannot send a
        // second registration.
        _register.Enabled = false;
        _register.Text = trial ? "Starting your free month…" : "Registering…";
        Status(_registerStatus, "Asking the PrimePlus server…", Muted);
        try
        {
            var outcome = await Licensing.RegisterAsync(_config, serial, email, name, phone, trial);
            if (!outcome.Ok)
            {
                // Only the first line of a possibly multi-line message goes to the log.
                App.Log($"register: refused for serial {serial} - {outcome.Message.Split('\n')[0]}");
                Status(_registerStatus, outcome.Message, outcome.TrialOffered ? Warn : Bad);
                // The offer is asked only when trial is false, so the trial retry cannot prompt
                // again and at most one retry happens. The retry's own finally resets the button,
                // then this call's finally does the same.
                if (outcome.TrialOffered && !trial && AskForFreeMonth(serial, outcome.TrialDays))
                    await RegisterClickedAsync(trial: true);
                return;
            }

            App.Log($"register: serial {serial} registered by {name}" +
                    (outcome.Renewed ? " (new key issued)" : "") +
                    (outcome.TrialEndsOn == null ? "" : $" (free month till {outcome.TrialEndsOn})"));

            // The key is never shown here: it is in the mail, and only counts where it is typed.
            Status(_keyStatus, $"{outcome.Message} Enter it above.", Good);
            // The success message is written into _keyStatus before the switch, so it is waiting
            // on the key panel.
            Show(_keyPanel);
        }
        finally
        {
            // The form may have closed during the await. The button is restored only while it
            // still exists.
            if (!IsDisposed) { _register.Enabled = true; _register.Text = "Register and email me the key"; }
        }
    }

    /// <summary>The trial, when it is offered, is offered before anything is saved.</summary>
    private bool AskForFreeMonth(string serial, int days)
    {
        // A server value of 0 or less falls back to "one month": 30 gives "30 days".
        var span = days > 0 ? $"{days} days" : "one month";
        var answer = MessageBox.Show(this,
            $"Tally serial {serial} is not on PrimePlus yet.\n\n" +
            $"The first month is free, with nothing held back - every report, every phone, " +
            $"for {span} from today. The activation key is emailed to " +
            $"{_email.Text.Trim()} straight away " +
            $"and you can carry on from there.\n\n" +
            $"A free month is once per Tally serial, so start it when you are ready to try it." +
            $"\n\nStart the free month now?",
            "PrimePlus - your first month is free",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        // Yes is the default button, and anything other than Yes counts as declining.
        return answer == DialogResult.Yes;
    }

    // ------------------------------------------------------------------ login

    private async Task LoginClickedAsync()
    {
        // Serial and email come from the register panel's boxes, which are checked with the same
        // minimums as registration.
        var serial = CustomerLogin.Digits(_serial.Text);
        var email = _email.Text.Trim();
        var key = Licensing.NormaliseKey(_key.Text);

        if (serial.Length < 6 || email.Length < 2)
        {
            Status(_keyStatus,
                "The serial and email are missing: press the link below and register, or fill them in there.",
                Bad);
            return;
        }
        // The length is checked after normalising, so exactly eight characters must be left.
        if (key.Length != 8) { Status(_keyStatus, "The activation key is eight letters and digits, as in the mail.", Bad); return; }

        _login.Enabled = false; _login.Text = "Checking…";
        Status(_keyStatus, "Asking the PrimePlus server…", Muted);

        try
        {
            var outcome = await Licensing.LoginAsync(_config, serial, email, key);
            switch (outcome)
            {
                case LoginResult.Ok ok:
                    // The login is stored, set up and saved before Result is set. If Save throws,
                    // the catch below runs, the form stays open and Result stays null.
                    _config.Login = ok.Login;
                    _config.EnsureSetUp();
                    _config.Save();
                    App.Log($"login: ok as {ok.Login.UserName} ({ok.Login.Email}), serial {ok.Login.Serial}, " +
                            $"valid till {ok.Login.ExpiresOn ?? "no date"}");
                    // The key is cleared as soon as it has been accepted, so it does not stay in
                    // the box.
                    _key.Text = string.Empty;
                    Status(_keyStatus, "Login successful.", Good);
                    MessageBox.Show(this,
                        $"Login successful.\n\n{ok.Login.KeyNote}" +
                        (ok.Login.ValidityLine.Length == 0 ? "" : $"\n\n{ok.Login.ValidityLine}"),
                        "PrimePlus", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Result = ok.Login;
                    DialogResult = DialogResult.OK;
                    Close();
                    break;

                case LoginResult.Refused refused:
                    // WrongKey clears the box for another try. NoKey moves to the register panel
                    // with the message already there. Anything else shows the message with contact
                    // details, logged as expired or not a customer.
                    if (refused.WrongKey)
                    {
                        App.Log($"login: wrong key for serial {serial}");
                        _key.Text = string.Empty;
                        Status(_keyStatus, $"{refused.Message}\n\nForgot it? Register again with your details and a new key is emailed.", Bad);
                    }
                    else if (refused.NoKey)
                    {
                        App.Log($"login: no key yet for serial {serial}");
                        Status(_registerStatus, refused.Message, Warn);
                        Show(_registerPanel);
                    }
                    else
                    {
                        App.Log($"login: refused for serial {serial} ({(refused.Expired ? "expired" : "not a customer")})");
                        Status(_keyStatus, refused.MessageWithContact, Bad);
                    }
                    break;

                case LoginResult.Unreachable unreachable:
                    App.Log($"login: no answer - {unreachable.Message}");
                    // Shown in the warning colour, not as a refusal, since the server never
                    // answered.
                    Status(_keyStatus, $"{unreachable.Message}\nCheck the internet connection and try again.", Warn);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Refusing at the server is fine; failing without a word is not: if connector.json
            // turns out to be read-only the customer would unlock nothing and never know why.
            Status(_keyStatus, $"Logged in, but connector.json could not be saved: {ex.Message}", Bad);
        }
        finally
        {
            // Restored only if the form has not closed, because a successful login closes it.
            if (!IsDisposed) { _login.Enabled = true; _login.Text = "Log in"; }
        }
    }

    /// <summary>
    /// Sets colour and text together, so a new message never keeps the colour of the last one.
    /// </summary>
    private static void Status(Label label, string text, Color colour)
    {
        label.ForeColor = colour;
        label.Text = text;
    }
}
