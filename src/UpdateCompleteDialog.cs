/*
 * Builds the fixed-size dialog shown once an update or first install finishes. It has a header, a
 * check badge, a message and a version pill, with a footer holding one close button. The
 * wasUpdated flag picks the update or install wording for the title, subtitle and message. Closing
 * by the button, Enter or Escape all end with DialogResult.OK.
 */
namespace SolvoTor.Desktop;

internal sealed class UpdateCompleteDialog : UpdateDialogBase
{
    public UpdateCompleteDialog(string version, bool wasUpdated, Icon appIcon) : base("SolvoTor", appIcon)
    {
        var title = wasUpdated ? "Atualização concluída" : "Instalação concluída";
        var subtitle = wasUpdated ? "SolvoTor para Windows" : "O aplicativo está pronto para uso.";
        var header = UpdateDialogChrome.CreateHeader(this, title, subtitle, UpdateGlyph.Check);
        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        content.Controls.Add(UpdateDialogChrome.CreateBadge(new Point(24, 22), 44, UpdateGlyph.Check));
        // The update wording spans two lines through Environment.NewLine, which the 42 px tall
        // label below leaves room for. The install wording is one line.
        var message = wasUpdated
            ? $"O SolvoTor foi reiniciado na versão {version}.{Environment.NewLine}Você já pode continuar usando o sistema."
            : $"O SolvoTor está pronto para uso na versão {version}.";
        // UseMnemonic is off, so an ampersand in the version text shows as-is instead of becoming
        // an access-key underline.
        content.Controls.Add(new Label { Text = message, Location = new Point(82, 22), Size = new Size(480, 42), Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(76, 94, 84), BackColor = Color.White, UseMnemonic = false });
        var pill = UpdateDialogChrome.CreateSurface(new Point(82, 72), new Size(118, 28), UpdateDialogChrome.Success, Color.FromArgb(205, 230, 217), 8);
        pill.Controls.Add(new Label { Text = "VERSÃO " + version, Location = new Point(10, 4), Size = new Size(98, 19), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = UpdateDialogChrome.BrandDark, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter });
        content.Controls.Add(pill);
        var footer = new Panel { Dock = DockStyle.Bottom, Size = new Size(600, 72), BackColor = Color.FromArgb(250, 252, 250) };
        var close = UpdateDialogChrome.CreateButton("Fechar", true, new Size(120, 40), DialogResult.OK);
        // The button starts at x 456 and is 120 px wide, ending at 576, which leaves a 24 px
        // margin in the 600 px footer; the right anchor keeps that margin if the form widens.
        close.Location = new Point(456, 16);
        close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        close.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        footer.Controls.Add(close);
        // This 1 px strip docked to the top of the footer acts as the divider above the button.
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UpdateDialogChrome.Line });
        // Docking handles the last-added control first, so the header and then the footer claim
        // their edges, and the Fill content, added first, takes only the space left.
        Controls.Add(content);
        Controls.Add(footer);
        Controls.Add(header);
        // Both Enter and Escape trigger the same close button.
        AcceptButton = close;
        CancelButton = close;
        ResizeAndRecenter(new Size(600, 272));
    }
}
