/*
 * Drives the main window through the WebView2 stub: each test starts the app with Start, clicks
 * page links, toolbar buttons and keys, and waits with Until for the outcome. Toolbar buttons and
 * other private members are reached by their field names (_back, _reload, _settings and so on), so
 * renaming those fields breaks these tests. The constructor resets InstallDir and ZoomFactor to
 * null and Dispose resets ZoomFactor again, so a zoom saved by one test does not reach the next
 * start.
 */
using Microsoft.Web.WebView2.Core;
using Xunit;
using static SolvoTor.Desktop.Tests.Ui;

namespace SolvoTor.Desktop.Tests;

public class MainWindowTests : IDisposable
{
    public MainWindowTests()
    {
        Setting("InstallDir", null);
        Setting("ZoomFactor", null);
    }

    public void Dispose() => Setting("ZoomFactor", null);

    [Fact]
    public void StartLoadsThePanel()
    {
        using var ui = Start();
        // The title carries the version in the form "v 1.2.0" after the product name.
        Assert.Equal("SolvoTor | Desktop | v 1.2.0", ui.Do(() => ui.Form.Text));
        Assert.Equal("https://portal.example/", ui.Do(() => ui.Panel.Source!.ToString()));
        // The heading is read as the first control of the container that holds the "Ver pedidos"
        // link.
        Assert.Contains("SolvoTor Painel", ui.Do(() => Find(ui.Panel, "Ver pedidos").Parent.Controls[0].Text));
    }

    [Fact]
    public void TabsSwitchTheViewAndItsHistory()
    {
        using var ui = Start();
        ui.Do(() => Click(ui.Panel, "Ver pedidos"));
        // Following a link gives the panel one history entry, which enables Back.
        ui.Until(() => Field<ToolStripButton>(ui.Main, "_back").Enabled);
        ui.Do(() => Field<ToolStripButton>(ui.Main, "_whatsAppTabButton").PerformClick());
        Assert.True(ui.Do(() => ui.WhatsApp.Visible && !ui.Panel.Visible));
        // Back follows the visible view: WhatsApp has no history yet, so Back is disabled there
        // and comes back enabled with the panel.
        Assert.False(ui.Do(() => Field<ToolStripButton>(ui.Main, "_back").Enabled));
        ui.Until(() => ui.WhatsApp.Source?.Host == "web.whatsapp.com");
        ui.Do(() => Field<ToolStripButton>(ui.Main, "_panelTabButton").PerformClick());
        Assert.True(ui.Do(() => ui.Panel.Visible && Field<ToolStripButton>(ui.Main, "_back").Enabled));
    }

    [Fact]
    public void BackForwardReloadAndTheirKeys()
    {
        using var ui = Start();
        // Counts completed panel loads. Pedidos, Back, Forward, Alt+Left and Alt+Right make 5, F5
        // makes 6 and the reload button makes 7.
        var loads = 0;
        ui.Do(() => ui.Panel.CoreWebView2!.NavigationCompleted += (_, _) => loads++);
        ui.Do(() => Click(ui.Panel, "Ver pedidos"));
        ui.Until(() => ui.Panel.Source!.AbsolutePath == "/pedidos.html");
        ui.Do(() => Field<ToolStripButton>(ui.Main, "_back").PerformClick());
        ui.Until(() => ui.Panel.Source!.AbsolutePath == "/");
        ui.Do(() => Field<ToolStripButton>(ui.Main, "_forward").PerformClick());
        ui.Until(() => ui.Panel.Source!.AbsolutePath == "/pedidos.html");
        // Key returns true when the window handled the key itself.
        Assert.True(ui.Do(() => Key(ui.Main, Keys.Alt | Keys.Left)));
        ui.Until(() => ui.Panel.Source!.AbsolutePath == "/");
        Assert.True(ui.Do(() => Key(ui.Main, Keys.Alt | Keys.Right)));
        ui.Until(() => loads == 5);
        Assert.True(ui.Do(() => Key(ui.Main, Keys.F5)));
        ui.Until(() => loads == 6);
        ui.Do(() => Field<ToolStripButton>(ui.Main, "_reload").PerformClick());
        ui.Until(() => loads == 7 && ui.Panel.Source!.AbsolutePath == "/pedidos.html");
        // Without history ahead, Alt+Right is left to the base handler.
        Assert.False(ui.Do(() => Key(ui.Main, Keys.Alt | Keys.Right)));
    }

    [Theory]
    [InlineData(false, "https://portal.example/pedidos.html", true)]
    [InlineData(false, "http://portal.example/", false)]
    [InlineData(false, "https://example.org/", false)]
    [InlineData(false, "mailto:caixa@example.org", false)]
    [InlineData(true, "https://web.whatsapp.com/send", true)]
    [InlineData(true, "https://media.whatsapp.com/x", true)]
    [InlineData(true, "https://whatsapp.com/", false)]
    [InlineData(true, "javascript:alert(1)", false)]
    public void NavigationRulesKeepTheirHostsAndHandOnTheRest(bool whatsapp, string url, bool kept)
    {
        using var ui = Start();
        var (args, opened) = ui.Do(() => Raise<CoreWebView2NavigationStartingEventArgs>((whatsapp ? ui.WhatsApp : ui.Panel).CoreWebView2!, "NavigationStarting", url));
        Assert.Equal(!kept, args.Cancel);
        Assert.Equal(!kept && url.StartsWith("http"), opened);
    }

    [Fact]
    public void PanelLinksOffTheHostAndPopupsGoToTheOpener()
    {
        using var ui = Start();
        // Neither the off-host link nor the target=_blank link may move the panel. The pause gives
        // a stray navigation time to show before the address is checked.
        ui.Do(() => Click(ui.Panel, "Site externo"));
        ui.Do(() => Click(ui.Panel, "Ajuda em nova janela"));
        // A popup request is taken by the window, marked Handled and opened elsewhere, so the stub
        // never gets to drop it.
        var (popup, opened) = ui.Do(() => Raise<CoreWebView2NewWindowRequestedEventArgs>(ui.Panel.CoreWebView2!, "NewWindowRequested", "https://example.net/ajuda"));
        Assert.True(popup.Handled);
        Assert.True(opened);
        Thread.Sleep(500);
        Assert.Equal("https://portal.example/", ui.Do(() => ui.Panel.Source!.ToString()));
    }

    [Fact]
    public void ZoomPopupAndKeysSaveTheZoomThatTheNextStartRestores()
    {
        using (var ui = Start())
        {
            ui.Do(() => Field<ToolStripButton>(ui.Main, "_settings").PerformClick());
            var popup = ui.Dialog<ZoomSettingsPopup>();
            // The popup's 125% button sets 1.25 and saves it at once, written as "1.25".
            ui.Do(() => ((Button)Find(popup, "125%")).PerformClick());
            Assert.Equal(1.25, ui.Do(() => ui.Panel.ZoomFactor));
            Assert.Equal("1.25", Setting("ZoomFactor"));
            ui.Do(() => Key(ui.Main, Keys.Control | Keys.Oemplus));
            Assert.Equal("1.5", Setting("ZoomFactor"));
            // A second Ctrl+plus leaves 1.5, so the zoom does not go past that level.
            ui.Do(() => Key(ui.Main, Keys.Control | Keys.Oemplus));
            Assert.Equal(1.5, ui.Do(() => ui.Panel.ZoomFactor));
            ui.Do(() => Key(ui.Main, Keys.Control | Keys.D0));
            Assert.Equal(1.0, ui.Do(() => ui.Panel.ZoomFactor));
            // From 1.0, three Ctrl+minus presses end at 0.8, and that value is saved as well.
            ui.Do(() => { Key(ui.Main, Keys.Control | Keys.Subtract); Key(ui.Main, Keys.Control | Keys.Subtract); Key(ui.Main, Keys.Control | Keys.Subtract); });
            Assert.Equal(0.8, ui.Do(() => ui.Panel.ZoomFactor));
            Assert.Equal("0.8", Setting("ZoomFactor"));
        }
        using (var ui = Start())
            Assert.Equal(0.8, ui.Do(() => ui.Panel.ZoomFactor));
        // A stored zoom that is no level is not restored.
        Setting("ZoomFactor", "1.3");
        using (var ui = Start())
            Assert.Equal(1.0, ui.Do(() => ui.Panel.ZoomFactor));
    }

    [Fact]
    public void DownloadAsksWhereToSaveAndCancelSavesNothing()
    {
        // The target is deleted first so that File.Exists proves this run wrote it.
        var target = Path.Combine(Path.GetTempPath(), "solvotor-tests-relatorio.csv");
        File.Delete(target);
        using var ui = Start();
        ui.Do(() => Click(ui.Panel, "Baixar relatório"));
        var save = ui.Dialog<Form>();
        ui.Do(() => Assert.Equal("Salvar arquivo do SolvoTor", save.Text));
        // The file-name box starts with the name the server gave, relatorio.csv, and is replaced
        // with the full temp path.
        ui.Do(() => { All(save).OfType<ComboBox>().First(c => c.Text == "relatorio.csv").Text = target; });
        // Ampersands are removed because the button text carries an access-key marker.
        ui.Do(() => All(save).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick());
        ui.Until(() => File.Exists(target));
        Assert.StartsWith("pedido", File.ReadAllText(target));
        Assert.Equal("Baixando arquivo", ui.Status);

        File.Delete(target);
        ui.Do(() => Click(ui.Panel, "Baixar relatório"));
        save = ui.Dialog<Form>();
        ui.Do(() => All(save).OfType<Button>().First(b => b.Text.Replace("&", "") == "Cancel").PerformClick());
        ui.Until(() => !save.Visible);
        // After Cancel, the test waits a second so that a late write would show up before it
        // checks that no file exists.
        Thread.Sleep(1000);
        Assert.False(File.Exists(target));
    }
}
