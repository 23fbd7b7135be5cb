/*
 * Lets the user pick a print queue from the names passed in and try it before saving. The combo
 * starts on the saved queue, or on the default one when the saved queue is gone. The injected
 * printTestPage callback does the printing and returns null on success or the text of an error.
 * PrintTestAsync shows either result in the label under the button. Salvar and Cancelar carry
 * DialogResult OK and Cancel, so they close the dialog without handlers, and the caller reads
 * SelectedPrinterName afterwards.
 */
namespace SolvoTor.Desktop;

/// <summary>
/// Chooses the queue for the panel's receipts among the installed ones and prints a test page on
/// it. OK leaves the choice in SelectedPrinterName.
/// </summary>
internal sealed class PrinterSettingsDialog : UpdateDialogBase
{
    /// <summary>
    /// Gets the queue name and returns null when the page was sent, or the text to show when it was
    /// not. If it throws, the exception's message is shown instead.
    /// </summary>
    private readonly Func<string, Task<string?>> _printTestPage;
    private readonly ComboBox _printers;
    private readonly SmoothButton _testButton;
    private readonly Label _testResult;

    public PrinterSettingsDialog(string[] installedPrinters, string? currentPrinter, string defaultPrinter, Func<string, Task<string?>> printTestPage)
        : base("Impressora do SolvoTor", Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application)
    {
        _printTestPage = printTestPage;
        ClientSize = new Size(520, 340);
        var header = UpdateDialogChrome.CreateHeader(this, "Impressora", "Escolha a fila usada para imprimir os cupons do painel.", UpdateGlyph.Document);

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        content.Controls.Add(new Label
        {
            Text = "Fila de impressão",
            Location = new Point(24, 20),
            Size = new Size(472, 20),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = UpdateDialogChrome.TextStrong,
            BackColor = Color.White,
        });
        _printers = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(24, 44),
            Size = new Size(472, 28),
            Font = new Font("Segoe UI", 10f),
        };
        // Items keep the array's order, so an index found in installedPrinters is the same index
        // in the combo.
        _printers.Items.AddRange(installedPrinters);
        // The saved queue is selected when still installed, otherwise the default one.
        int selected = Array.IndexOf(installedPrinters, currentPrinter);
        // Example: with installed ["A", "PDF"], current "Gone" and default "PDF", the first lookup
        // gives -1 and the default's index 1 is used. If neither name is installed, or the list is
        // empty, the index stays -1, nothing is selected and SelectedPrinterName is null.
        _printers.SelectedIndex = selected >= 0 ? selected : Array.IndexOf(installedPrinters, defaultPrinter);
        // DialogResult.None keeps the dialog open when the test button is clicked.
        _testButton = UpdateDialogChrome.CreateButton("Imprimir teste", false, new Size(150, 36), DialogResult.None, UpdateGlyph.Document);
        _testButton.Location = new Point(24, 88);
        // With no queues installed, the button stays disabled and the label below explains why.
        _testButton.Enabled = installedPrinters.Length > 0;
        // PrintTestAsync catches the callback's failures itself, so nothing escapes this async
        // void handler.
        _testButton.Click += async (_, _) => await PrintTestAsync();
        // UseMnemonic is off so that an ampersand in a queue name or error text is shown as
        // written and not taken as an access-key marker.
        _testResult = new Label
        {
            Text = installedPrinters.Length > 0 ? "" : "Nenhuma fila de impressão instalada.",
            Location = new Point(24, 132),
            Size = new Size(472, 40),
            Font = new Font("Segoe UI", 9f),
            ForeColor = UpdateDialogChrome.TextSoft,
            BackColor = Color.White,
            UseMnemonic = false,
        };
        content.Controls.Add(_printers);
        content.Controls.Add(_testButton);
        content.Controls.Add(_testResult);

        // The footer is 72 px high and the 40 px buttons sit 16 px from its top, which leaves 16
        // px below them.
        var footer = new Panel { Dock = DockStyle.Bottom, Size = new Size(520, 72), BackColor = Color.FromArgb(250, 252, 250) };
        var cancel = UpdateDialogChrome.CreateButton("Cancelar", false, new Size(120, 40), DialogResult.Cancel);
        var save = UpdateDialogChrome.CreateButton("Salvar", true, new Size(120, 40), DialogResult.OK);
        // Salvar ends at 496, 24 px from the right edge, with a 12 px gap after Cancelar.
        cancel.Location = new Point(244, 16);
        save.Location = new Point(376, 16);
        footer.Controls.Add(cancel);
        footer.Controls.Add(save);
        // The 1 px panel docked at the top of the footer draws the separator line above the
        // buttons.
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UpdateDialogChrome.Line });

        // The Fill panel goes first so header and footer claim their edges before it.
        Controls.Add(content);
        Controls.Add(footer);
        Controls.Add(header);
        // Enter presses Salvar and Esc presses Cancelar.
        AcceptButton = save;
        CancelButton = cancel;
    }

    /// <summary>
    /// Null while nothing is selected, that is, while SelectedIndex is -1.
    /// </summary>
    public string? SelectedPrinterName => _printers.SelectedItem as string;

    private async Task PrintTestAsync()
    {
        if (SelectedPrinterName is not { } printer)
            return;
        // The button stays disabled while the page is being sent, so a second click cannot start
        // another test before this one ends.
        _testButton.Enabled = false;
        _testResult.ForeColor = UpdateDialogChrome.TextSoft;
        _testResult.Text = "Enviando teste para " + printer + "...";
        try
        {
            // A null result means the page was sent; anything else is the reason it was not.
            var error = await _printTestPage(printer);
            // Success is shown in the brand colour and any returned reason in the error colour.
            _testResult.ForeColor = error is null ? UpdateDialogChrome.Brand : UpdateDialogChrome.Error;
            _testResult.Text = error ?? $"Teste enviado para {printer}.";
        }
        catch (Exception exception)
        {
            _testResult.ForeColor = UpdateDialogChrome.Error;
            _testResult.Text = exception.Message;
        }
        finally
        {
            // The button is enabled again after success, a returned error or an exception.
            _testButton.Enabled = true;
        }
    }
}
