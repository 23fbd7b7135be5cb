/*
 * Checks receipt printing on a queue named PDF, both from the printer dialog and from the panel's
 * print message. Printed(since) returns what was printed from the given time on, and Posted
 * returns the messages sent back to the panel. The constructor resets InstallDir and Dispose
 * clears the saved PrinterName.
 */
using Microsoft.Web.WebView2.Core;
using Xunit;
using static SolvoTor.Desktop.Tests.Ui;

namespace SolvoTor.Desktop.Tests;

public class PrintingTests : IDisposable
{
    public PrintingTests() => Setting("InstallDir", null);

    public void Dispose() => Setting("PrinterName", null);

    [Fact]
    public void PrinterDialogPrintsATestPageAndSavesTheQueue()
    {
        Setting("PrinterName", null);
        using var ui = Start();
        // Post is used because the click opens a modal dialog, which Dialog then picks up.
        ui.Post(() => Field<ToolStripButton>(ui.Main, "_printerButton").PerformClick());
        var dialog = ui.Dialog<PrinterSettingsDialog>();
        // With no saved queue, the dialog falls back to the default queue, PDF here.
        Assert.Equal("PDF", ui.Do(() => dialog.SelectedPrinterName));
        var since = DateTime.Now;
        ui.Do(() => ((Button)Find(dialog, "Imprimir teste")).PerformClick());
        ui.Until(() => All(dialog).Any(c => c.Text == "Teste enviado para PDF."));
        Assert.Contains("TESTE DE IMPRESSÃO", Printed(since));
        ui.Do(() => ((Button)Find(dialog, "Salvar")).PerformClick());
        ui.Until(() => !dialog.Visible);
        Assert.Equal("PDF", Setting("PrinterName"));
        Assert.Contains("PDF", ui.Do(() => Field<ToolStripButton>(ui.Main, "_printerButton").ToolTipText));
    }

    [Fact]
    public void PanelPrintMessagePrintsOnTheSavedQueueAndAnswers()
    {
        Setting("PrinterName", "PDF");
        using var ui = Start();
        var since = DateTime.Now;
        ui.Do(() => Click(ui.Panel, "Imprimir cupom"));
        ui.Until(() => Posted(ui.Panel).Length > 0);
        // The reply echoes the page's requestId, sets ok to true and carries an empty error.
        Assert.Equal("postMessage: {\"type\":\"gp.print.result\",\"requestId\":\"pedido-42\",\"ok\":true,\"error\":\"\"}", ui.Do(() => Posted(ui.Panel)).Single());
        Assert.Contains("CUPOM PEDIDO 42", Printed(since));
    }

    [Fact]
    public void PrintOnAQueueThatIsNotInstalledAnswersNotOk()
    {
        // The saved queue is no longer installed, so the reply must say ok false.
        Setting("PrinterName", "FilaRemovida");
        using var ui = Start();
        ui.Do(() => Click(ui.Panel, "Imprimir cupom"));
        ui.Until(() => Posted(ui.Panel).Length > 0);
        Assert.Contains("\"ok\":false", ui.Do(() => Posted(ui.Panel)).Single());
    }

    [Theory]
    [InlineData("https://web.whatsapp.com/", "{\"type\":\"gp.print\",\"requestId\":\"a\",\"html\":\"<p>x</p>\"}")]
    [InlineData("https://portal.example/", "{\"type\":\"gp.other\",\"requestId\":\"a\",\"html\":\"<p>x</p>\"}")]
    [InlineData("https://portal.example/", "{\"type\":\"gp.print\",\"requestId\":\"a\",\"html\":\"\"}")]
    public void PrintMessagesFromAnotherHostOfAnotherTypeOrEmptyAreIgnored(string source, string json)
    {
        Setting("PrinterName", "PDF");
        using var ui = Start();
        ui.Do(() => Raise<CoreWebView2WebMessageReceivedEventArgs>(ui.Panel.CoreWebView2!, "WebMessageReceived", source, json));
        Thread.Sleep(3000);
        Assert.Empty(ui.Do(() => Posted(ui.Panel)));
    }
}
