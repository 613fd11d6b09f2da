/*
 * Shows the program's terms of use in a fixed-size dialog. Terms reads the embedded Terms.txt
 * resource on every access and normalizes its line breaks. The constructor puts that text in a
 * read-only scrolling box above a Close button that ends the dialog with OK.
 */
using System.Reflection;

namespace TallyConnector;

public sealed class TermsForm : Form
{
    public static string Terms
    {
        get
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Terms.txt");
            if (s == null) return "The terms of use could not be read from this build.";
            using var reader = new StreamReader(s);
            // CRLF is turned into LF first, so the second replace cannot produce a doubled
            // carriage return.
            return reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }
    }

    public TermsForm()
    {
        Text = "PrimePlus - Terms of Use";
        Icon = Program.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 560);
        MinimizeBox = false; MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = new Font("Segoe UI", 10F);

        var text = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            WordWrap = true, Font = new Font("Segoe UI", 10F),
            BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(16, 16),
            Size = new Size(ClientSize.Width - 32, ClientSize.Height - 76),
            Text = Terms,
        };
        text.Select(0, 0);

        // 680-16-110 = 554, so the button ends 16 pixels from the right. A top of 510 with a
        // height of 34 leaves 16 below it and 10 below the text box, which ends at 16+484 = 500.
        var close = new Button
        {
            Text = "Close", DialogResult = DialogResult.OK,
            Size = new Size(110, 34),
            Location = new Point(ClientSize.Width - 16 - 110, ClientSize.Height - 50),
            FlatStyle = FlatStyle.System,
        };
        Controls.Add(text); Controls.Add(close);
        // Enter and Esc both press Close, so either key returns OK.
        AcceptButton = close; CancelButton = close;
    }
}
