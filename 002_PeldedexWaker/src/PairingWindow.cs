/*
 * Builds a fixed, self-sizing dialog with a prompt, a multi-line box, an answer label and Close
 * and Pair buttons stacked top to bottom. All pairing state lives in WakerService, and the window
 * only keeps its controls. A success message therefore reads the PC name back from the service
 * after Pair returns.
 */
namespace Peldedex.Waker;

// The pairing window: the pasted string goes to Pair, and what it
// answers is shown under the box.
internal sealed class PairingWindow : Form
{
    private readonly WakerService service;
    private readonly TextBox pasted;
    private readonly Label answer;

    public PairingWindow(WakerService service)
    {
        this.service = service;
        Text = WakerText.AppName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        layout.Controls.Add(new Label { Text = WakerText.PairLabel, AutoSize = true });
        // The box is as wide as the answer label's maximum width, 460, so a long answer wraps
        // under it instead of widening the dialog.
        pasted = new TextBox { Width = 460, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
        layout.Controls.Add(pasted);
        // A maximum height of 0 means no height limit: the label grows downward as the text wraps.
        answer = new Label { AutoSize = true, MaximumSize = new Size(460, 0) };
        layout.Controls.Add(answer);

        // Right-to-left flow puts the first control added, Close, at the right edge and Pair to
        // its left.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 460 };
        var close = new Button { Text = WakerText.CloseButton, AutoSize = true, DialogResult = DialogResult.Cancel };
        close.Click += (_, _) => Close();
        var pair = new Button { Text = WakerText.PairButton, AutoSize = true };
        pair.Click += (_, _) => Pair();
        buttons.Controls.Add(close);
        buttons.Controls.Add(pair);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        // Enter runs Pair and Escape closes the window, as long as the box doesn't take Enter for
        // itself.
        AcceptButton = pair;
        CancelButton = close;
    }

    private void Pair()
    {
        // Pair returns null on success; otherwise it returns the text to show.
        var problem = service.Pair(pasted.Text);
        if (problem is not null)
        {
            answer.Text = problem;
            return;
        }
        // When the service reports its placeholder name, the message without a name is used.
        // Otherwise the name is formatted into the Paired text.
        answer.Text = service.PcName == WakerText.UnnamedPc
            ? WakerText.PairedNoName
            : string.Format(WakerText.Paired, service.PcName);
        // The box is cleared only on success, so a rejected paste stays in place to be corrected.
        pasted.Clear();
    }
}
