/*
 * Hosts a desktop window with two WebView2 browsers that share one browser environment: one is
 * restricted to the panel host and the other to WhatsApp Web. Toolbar buttons and keyboard
 * shortcuts always act on whichever browser is active, and the zoom factor and printer choice are
 * kept in a per-user registry key. Panel pages post "gp.print" messages, and each one is rendered
 * in a hidden throwaway WebView2 and printed silently to the configured queue. A semaphore
 * serializes these jobs with the printer test page, and every outcome is posted back to the page.
 * A timer fetches version metadata, then downloads the installer, checks its SHA-256, runs it
 * silently and exits. Main chooses between an update preview runner and this window based on the
 * command-line arguments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace SolvoTor.Desktop;

/// <summary>
/// Every browser-facing action reads ActiveBrowser at the moment it runs, so the selected tab
/// decides which WebView2 receives back, forward, reload and zoom.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Panel browser; it also owns the web-message channel for print requests and replies, so
    /// PrintHtmlToQueueAsync and SendPrintResult need its CoreWebView2 to exist.
    /// </summary>
    private readonly WebView2 _browser = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Starts hidden; SelectBrowserTab only toggles visibility, so both browsers keep their page
    /// and history while the other tab is shown.
    /// </summary>
    private readonly WebView2 _whatsAppBrowser = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Panel _contentHost = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    private bool _whatsAppActive;
    /// <summary>
    /// Set once in InitializeBrowserAsync and reused by every hidden print view; while it is null,
    /// PrintHtmlToQueueAsync refuses to run.
    /// </summary>
    private CoreWebView2Environment? _webEnvironment;
    /// <summary>
    /// Capacity one: only one native print job, whether a test page or a panel request, runs at a
    /// time, and later callers wait in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _nativePrintGate = new(1, 1);
    /// <summary>
    /// 15 × 60 × 1000 = 900,000 ms; the timer is started only after the panel's first successful
    /// navigation.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 15 * 60 * 1000 };
    /// <summary>
    /// Re-entry guard: a tick that arrives while a check or its modal dialog is still running
    /// returns immediately.
    /// </summary>
    private bool _updateCheckInProgress;
    /// <summary>
    /// Holds the version already offered so later ticks do not prompt again; it is cleared when a
    /// download or install fails so the version can be offered again.
    /// </summary>
    private string? _lastPromptedUpdateVersion;
    /// <summary>
    /// The first two come from the command line; _completionShown keeps the completion dialog to at
    /// most one showing per run.
    /// </summary>
    private bool _showUpdateComplete, _showSetupComplete, _completionShown;
    /// <summary>
    /// Only this URI's host may navigate inside the panel browser and send print messages.
    /// </summary>
    private static readonly Uri PanelUri = new("https://portal.example/");
    private static readonly Uri WhatsAppUri = new("https://web.whatsapp.com/");
    private readonly ToolStripButton _back = new() { Image = CreateToolbarIcon("back"), DisplayStyle = ToolStripItemDisplayStyle.Image, Enabled = false };
    private readonly ToolStripButton _forward = new() { Image = CreateToolbarIcon("forward"), DisplayStyle = ToolStripItemDisplayStyle.Image, Enabled = false };
    private readonly ToolStripButton _reload = new() { Image = CreateToolbarIcon("reload"), DisplayStyle = ToolStripItemDisplayStyle.Image };
    private readonly ToolStripButton _panelTabButton = new() { Image = GestorialTabIcon, Text = "SolvoTor", DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, Checked = true };
    private readonly ToolStripButton _whatsAppTabButton = new() { Image = WhatsAppTabIcon, Text = "WhatsApp Web", DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
    private readonly ToolStripButton _settings = new() { Image = CreateToolbarIcon("settings"), DisplayStyle = ToolStripItemDisplayStyle.Image, Alignment = ToolStripItemAlignment.Right, ToolTipText = "Zoom da tela" };
    private readonly ToolStripButton _printerButton = new() { Image = CreateToolbarIcon("printer"), DisplayStyle = ToolStripItemDisplayStyle.Image, Alignment = ToolStripItemAlignment.Right, ToolTipText = "Configurar impressora" };
    private readonly ToolStripStatusLabel _status = new("Conectando ao painel") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Built once, from embedded resources, when the type is first used; a missing resource throws
    /// there, before any window appears.
    /// </summary>
    private static readonly Bitmap GestorialTabIcon = CreateGestorialTabIcon();
    private static readonly Bitmap WhatsAppTabIcon = CreateWhatsAppTabIcon();
    private WebView2 ActiveBrowser => _whatsAppActive ? _whatsAppBrowser : _browser;

    public MainForm(bool showUpdateComplete, bool showSetupComplete)
    {
        _showUpdateComplete = showUpdateComplete;
        _showSetupComplete = showSetupComplete;
        // Falls back to 1.0.0 when the assembly has no version; ToString(3) keeps only
        // major.minor.build.
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        Text = "SolvoTor | Desktop | v " + version.ToString(3);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(980, 640);
        Size = new Size(1440, 900);
        BackColor = Color.White;

        // Both browsers sit in the same fill panel; visibility, not membership, decides which one
        // is seen.
        _contentHost.Controls.Add(_browser);
        _contentHost.Controls.Add(_whatsAppBrowser);

        var toolbar = new ToolStrip {
            GripStyle = ToolStripGripStyle.Hidden,
            ImageScalingSize = new Size(18, 18),
            Padding = new Padding(12, 5, 10, 5),
            BackColor = Color.FromArgb(8, 71, 53),
            ForeColor = Color.White,
            Renderer = new DarkToolStripRenderer(),
            CanOverflow = false
        };
        foreach (var button in new[] { _back, _forward, _reload }) {
            button.ForeColor = Color.White;
            button.AutoToolTip = true;
            button.Margin = new Padding(2, 0, 2, 0);
            toolbar.Items.Add(button);
        }
        _back.ToolTipText = "Voltar";
        _forward.ToolTipText = "AvanÃ§ar";
        _reload.ToolTipText = "Recarregar";
        // CheckOnClick is off, so Checked changes only through SelectBrowserTab, which keeps
        // exactly one tab marked.
        foreach (var tab in new[] { _panelTabButton, _whatsAppTabButton }) {
            tab.CheckOnClick = false;
            tab.ForeColor = Color.FromArgb(224, 240, 233);
            tab.AutoToolTip = false;
            tab.Margin = new Padding(5, 1, 3, 1);
            tab.Padding = new Padding(8, 2, 8, 2);
        }
        _panelTabButton.Click += (_, _) => SelectBrowserTab(false);
        _whatsAppTabButton.Click += (_, _) => SelectBrowserTab(true);
        _settings.Margin = new Padding(8, 0, 2, 0);
        // The gear button toggles a zoom popup anchored under itself.
        _settings.Click += (_, _) => ShowZoomPopup(toolbar);
        _printerButton.Margin = new Padding(8, 0, 2, 0);
        _printerButton.Click += (_, _) => ShowPrinterSettings();
        _status.ForeColor = Color.FromArgb(207, 230, 221);
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(_panelTabButton);
        toolbar.Items.Add(_whatsAppTabButton);
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(_status);
        toolbar.Items.Add(_printerButton);
        toolbar.Items.Add(_settings);
        // Sets the printer tooltip once at startup; ShowPrinterSettings refreshes it after a save.
        UpdatePrinterButton();
        // Starts on the panel tab; with no CoreWebView2 yet, UpdateNavigationButtons leaves back
        // and forward disabled.
        SelectBrowserTab(false);

        // These handlers resolve ActiveBrowser at click time, so they follow the current tab;
        // before initialization the null core turns them into no-ops.
        _back.Click += (_, _) => { if (ActiveBrowser.CoreWebView2?.CanGoBack == true) ActiveBrowser.CoreWebView2.GoBack(); };
        _forward.Click += (_, _) => { if (ActiveBrowser.CoreWebView2?.CanGoForward == true) ActiveBrowser.CoreWebView2.GoForward(); };
        _reload.Click += (_, _) => ActiveBrowser.CoreWebView2?.Reload();
        // Ticks are skipped while the window is minimized or unfocused, so the prompt only appears
        // while the user is in the app; the check runs fire-and-forget.
        _updateTimer.Tick += (_, _) => {
            if (WindowState != FormWindowState.Minimized && ContainsFocus) {
                _ = CheckForDesktopUpdateAsync();
            }
        };
        FormClosed += (_, _) => _updateTimer.Dispose();

        // The content host is added before the toolbar, so the toolbar is docked first and the
        // fill panel takes the remaining area below it.
        Controls.Add(_contentHost);
        Controls.Add(toolbar);
        toolbar.Dock = DockStyle.Top;
        // Browser creation waits until the window is shown; the async handler awaits it, and
        // InitializeBrowserAsync catches its own failures.
        Shown += async (_, _) => await InitializeBrowserAsync();
    }

    /// <summary>
    /// Flips visibility, brings the chosen browser to the front, marks its tab, and gives the
    /// checked tab dark text on its highlight. It then recomputes back and forward from the newly
    /// active browser's history.
    /// </summary>
    private void SelectBrowserTab(bool whatsapp)
    {
        _whatsAppActive = whatsapp;
        _whatsAppBrowser.Visible = whatsapp;
        _browser.Visible = !whatsapp;
        ActiveBrowser.BringToFront();
        _panelTabButton.Checked = !whatsapp;
        _whatsAppTabButton.Checked = whatsapp;
        _panelTabButton.ForeColor = whatsapp ? Color.FromArgb(224, 240, 233) : Color.FromArgb(8, 71, 53);
        _whatsAppTabButton.ForeColor = whatsapp ? Color.FromArgb(8, 71, 53) : Color.FromArgb(224, 240, 233);
        _panelTabButton.Invalidate();
        _whatsAppTabButton.Invalidate();
        UpdateNavigationButtons();
    }

    /// <summary>
    /// Scales the embedded PNG into a 22×22 bitmap with a 1-pixel margin, giving a 20×20 image
    /// area, using bicubic interpolation. The stream and source bitmap are disposed on return, and
    /// only the new bitmap is kept.
    /// </summary>
    private static Bitmap CreateGestorialTabIcon()
    {
        using var resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("SolvoTor.Desktop.solvotor-icon-source.png")
            ?? throw new InvalidOperationException("O ícone do SolvoTor não foi incorporado ao aplicativo.");
        using var source = new Bitmap(resource);
        var icon = new Bitmap(22, 22);
        using var graphics = Graphics.FromImage(icon);
        graphics.SmoothingMode = SmoothingMode.HighQuality;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle(1, 1, 20, 20));
        return icon;
    }

    /// <summary>
    /// Same process as CreateGestorialTabIcon, using the other embedded PNG.
    /// </summary>
    private static Bitmap CreateWhatsAppTabIcon()
    {
        using var resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("SolvoTor.Desktop.whatsapp-icon-source.png")
            ?? throw new InvalidOperationException("O ícone do WhatsApp não foi incorporado ao aplicativo.");
        using var source = new Bitmap(resource);
        var icon = new Bitmap(22, 22);
        using var graphics = Graphics.FromImage(icon);
        graphics.SmoothingMode = SmoothingMode.HighQuality;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle(1, 1, 20, 20));
        return icon;
    }

    /// <summary>
    /// Kept in ascending order, which ProcessCmdKey relies on when it uses FirstOrDefault and
    /// LastOrDefault to find the neighbouring level.
    /// </summary>
    private static readonly double[] ZoomLevels = { 0.8, 0.9, 1.0, 1.1, 1.25, 1.5 };

    /// <summary>
    /// Last popup created; it is kept so a second click on the gear can close it.
    /// </summary>
    private ZoomSettingsPopup? _zoomPopup;

    private void ShowZoomPopup(ToolStrip toolbar)
    {
        // A click while the popup is open closes it instead of stacking a second one.
        if (_zoomPopup is { IsDisposed: false, Visible: true }) { _zoomPopup.Close(); return; }
        using var settings = Registry.CurrentUser.OpenSubKey(@"Software\SolvoTor");
        // The stored value is read with the invariant culture; a missing or unparsable value
        // becomes 1.0.
        var currentZoom = double.TryParse(settings?.GetValue("ZoomFactor") as string, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z) ? z : 1.0;
        _zoomPopup = new ZoomSettingsPopup(currentZoom, ZoomLevels, ApplyZoom);
        // Right-aligns the popup with the gear button and places it 6 px below, clamping the left
        // edge to 8. For example, a button right edge of 500 and popup width of 300 give x = 200,
        // while a right edge of 200 gives max(8, −100) = 8.
        var screen = toolbar.RectangleToScreen(_settings.Bounds);
        _zoomPopup.Location = new Point(Math.Max(8, screen.Right - _zoomPopup.Width), screen.Bottom + 6);
        _zoomPopup.Show(this);
    }

    /// <summary>
    /// The zoom is applied to the active browser only if its core exists, but it is always
    /// persisted. It is stored as an invariant-culture string, so "1.25" reads back the same under
    /// any locale.
    /// </summary>
    private void ApplyZoom(double zoom)
    {
        if (ActiveBrowser.CoreWebView2 is not null) ActiveBrowser.ZoomFactor = zoom;
        // CreateSubKey opens the key or creates it on first use.
        using var settings = Registry.CurrentUser.CreateSubKey(@"Software\SolvoTor");
        settings?.SetValue("ZoomFactor", zoom.ToString(System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
    }

    /// <summary>
    /// The dialog receives the installed queues, the saved choice, the Windows default and the
    /// test-page callback. Only OK with a non-blank name writes to the registry; cancelling leaves
    /// the saved printer unchanged.
    /// </summary>
    private void ShowPrinterSettings()
    {
        using var settings = Registry.CurrentUser.OpenSubKey(@"Software\SolvoTor");
        var current = settings?.GetValue("PrinterName") as string;
        // A new PrinterSettings starts out naming the system default printer.
        var defaultPrinter = new PrinterSettings().PrinterName;
        var installed = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
        using var dialog = new PrinterSettingsDialog(installed, current, defaultPrinter, PrintTestPageAsync);
        if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPrinterName)) {
            using var write = Registry.CurrentUser.CreateSubKey(@"Software\SolvoTor");
            write?.SetValue("PrinterName", dialog.SelectedPrinterName, RegistryValueKind.String);
            UpdatePrinterButton();
        }
    }

    /// <summary>
    /// Test-page callback for the printer dialog. It returns null on success and a user-facing
    /// message otherwise; exceptions are turned into their message instead of escaping.
    /// </summary>
    private async Task<string?> PrintTestPageAsync(string printerName)
    {
        var printer = new PrinterSettings { PrinterName = printerName };
        // IsValid is false when the name matches no installed queue.
        if (!printer.IsValid || string.IsNullOrWhiteSpace(printer.PrinterName))
        {
            return "Essa fila não está mais instalada. Atualize a lista de impressoras e escolha outra.";
        }

        // Release runs only after WaitAsync has succeeded; releasing a gate this call never
        // acquired would exceed its maximum count of one.
        var gateAcquired = false;
        try
        {
            await _nativePrintGate.WaitAsync();
            gateAcquired = true;
            // An 80 mm receipt-width test document, sent through the same hidden-view path used
            // for real panel jobs.
            var status = await PrintHtmlToQueueAsync(
                """
                <!doctype html><html><head><meta charset="utf-8"><style>
                @page { size: 80mm auto; margin: 3mm; }
                * { box-sizing: border-box; } body { margin: 0; width: 74mm; color: #111; font: 13px Arial, sans-serif; }
                h1 { font-size: 20px; text-align: center; margin: 0 0 8px; } p { margin: 5px 0; }
                .line { border-top: 1px dashed #111; margin: 8px 0; }
                </style></head><body><h1>SOLVOTOR</h1><div class="line"></div>
                <p><b>TESTE DE IMPRESSÃO</b></p><p>Se este cupom saiu corretamente, a fila está respondendo.</p>
                <p>Confira a largura e o corte do papel na configuração do driver.</p><div class="line"></div>
                <p>Impressora configurada no SolvoTor</p></body></html>
                """,
                printer.PrinterName);
            // Any status other than success or printer-unavailable gets the generic queue/driver
            // message.
            return status switch
            {
                CoreWebView2PrintStatus.Succeeded => null,
                CoreWebView2PrintStatus.PrinterUnavailable => "O Windows informou que a impressora está indisponível. Confira se está ligada e conectada.",
                _ => "O Windows não conseguiu enviar o teste para a impressora. Confira a fila e o driver."
            };
        }
        catch (Exception error)
        {
            return error.Message;
        }
        finally
        {
            if (gateAcquired) _nativePrintGate.Release();
        }
    }

    /// <summary>
    /// Returns the saved printer name, or the Windows default when none is saved; the result can be
    /// blank, which both callers check for.
    /// </summary>
    private string GetConfiguredPrinterName()
    {
        using var settings = Registry.CurrentUser.OpenSubKey(@"Software\SolvoTor");
        return settings?.GetValue("PrinterName") as string ?? new PrinterSettings().PrinterName;
    }

    private void UpdatePrinterButton()
    {
        var printerName = GetConfiguredPrinterName();
        // A blank name shows a prompt to choose a queue instead of an empty name.
        _printerButton.ToolTipText = $"Impressora do Gestorial: {(string.IsNullOrWhiteSpace(printerName) ? "selecione uma fila" : printerName)} — clique para configurar e testar";
    }

    /// <summary>
    /// Runs before the focused control sees the key. Ctrl with plus or minus steps through
    /// ZoomLevels, Ctrl+0 resets to 1, F5 reloads, and Alt with an arrow moves through history.
    /// Returning true consumes the key; anything else falls through to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if ((keyData & Keys.Control) == Keys.Control)
        {
            var key = keyData & Keys.KeyCode;
            var current = ActiveBrowser.ZoomFactor;
            if (key is Keys.Add or Keys.Oemplus)
            {
                // Picks the first level above the current one, using a 0.01 tolerance against
                // floating-point drift, and stays at the top level otherwise. For example, 1.0
                // goes to 1.1, and 1.5 finds nothing higher and stays at 1.5.
                ApplyZoom(ZoomLevels.FirstOrDefault(z => z > current + 0.01, ZoomLevels[^1]));
                return true;
            }
            if (key is Keys.Subtract or Keys.OemMinus)
            {
                // Mirror of zoom-in: 1.0 goes to 0.9, and 0.8 finds nothing lower and stays at
                // 0.8.
                ApplyZoom(ZoomLevels.LastOrDefault(z => z < current - 0.01, ZoomLevels[0]));
                return true;
            }
            if (key is Keys.D0 or Keys.NumPad0)
            {
                ApplyZoom(1);
                return true;
            }
        }
        if (keyData == Keys.F5)
        {
            ActiveBrowser.CoreWebView2?.Reload();
            return true;
        }
        // Consumed only when there is history to go back to; otherwise the key passes to the base
        // handler.
        if (keyData == (Keys.Alt | Keys.Left) && ActiveBrowser.CoreWebView2?.CanGoBack == true)
        {
            ActiveBrowser.CoreWebView2.GoBack();
            return true;
        }
        if (keyData == (Keys.Alt | Keys.Right) && ActiveBrowser.CoreWebView2?.CanGoForward == true)
        {
            ActiveBrowser.CoreWebView2.GoForward();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Draws a line icon on a 22×22 canvas with a round-capped light pen, or with iconColor if one
    /// is given. Any name without its own case, including "settings", falls through to the gear
    /// drawing.
    /// </summary>
    private static Bitmap CreateToolbarIcon(string name, Color? iconColor = null)
    {
        var bitmap = new Bitmap(22, 22);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(iconColor ?? Color.FromArgb(235, 247, 241), 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        switch (name)
        {
            case "back":
                g.DrawLines(pen, new[] { new Point(12, 5), new Point(6, 11), new Point(12, 17) });
                g.DrawLine(pen, 6, 11, 18, 11);
                break;
            case "forward":
                g.DrawLines(pen, new[] { new Point(10, 5), new Point(16, 11), new Point(10, 17) });
                g.DrawLine(pen, 4, 11, 16, 11);
                break;
            case "reload":
                // The arc starts at 42° and sweeps 282°, leaving a gap at the upper right where
                // the arrowhead lines are drawn.
                g.DrawArc(pen, 4, 4, 14, 14, 42, 282);
                g.DrawLines(pen, new[] { new Point(14, 3), new Point(19, 4), new Point(18, 9) });
                break;
            case "printer":
                g.DrawRectangle(pen, 6, 2, 10, 6);
                g.DrawRectangle(pen, 3, 8, 16, 8);
                g.DrawLine(pen, 6, 13, 16, 13);
                g.DrawLine(pen, 6, 16, 6, 20);
                g.DrawLine(pen, 16, 16, 16, 20);
                g.DrawLine(pen, 6, 20, 16, 20);
                g.DrawLine(pen, 7, 4, 15, 4);
                break;
            case "panel":
                g.DrawRectangle(pen, 3, 3, 16, 16);
                g.DrawLine(pen, 6, 15, 9, 12);
                g.DrawLine(pen, 9, 12, 12, 14);
                g.DrawLine(pen, 12, 14, 16, 8);
                break;
            case "whatsapp":
                // Filled circle with a triangular tail, plus a white handset drawn with a thicker
                // pen on top.
                using (var brush = new SolidBrush(Color.FromArgb(37, 211, 102)))
                {
                    g.FillEllipse(brush, 2.2f, 1.5f, 17.8f, 17.8f);
                    g.FillPolygon(brush, new[] { new PointF(3.6f, 15.5f), new PointF(2.1f, 21f), new PointF(8.1f, 19f) });
                    using var phone = new Pen(Color.White, 2.65f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                    g.DrawArc(phone, 6.8f, 5.5f, 8.6f, 9.2f, 128, 230);
                    g.DrawLine(phone, 7.6f, 7.1f, 9.1f, 8.7f);
                    g.DrawLine(phone, 13.2f, 12.3f, 14.8f, 13.9f);
                }
                break;
            default:
                // Gear outline: 8 teeth at 45° steps around (11, 11). Each tooth adds four points,
                // at ±17° with radius 6.8 and ±11° with radius 9.0, so the polygon alternates
                // between root and tip. For the tooth at 0°, the points are at −17°, −11°, 11° and
                // 17°, giving 32 points in total.
                var points = new List<PointF>();
                for (var i = 0; i < 8; i++)
                {
                    var center = i * 45.0;
                    foreach (var offset in new[] { (-17.0, 6.8), (-11.0, 9.0), (11.0, 9.0), (17.0, 6.8) })
                    {
                        var angle = (center + offset.Item1) * Math.PI / 180;
                        points.Add(new PointF((float)(11 + Math.Cos(angle) * offset.Item2), (float)(11 + Math.Sin(angle) * offset.Item2)));
                    }
                }
                g.DrawPolygon(pen, points.ToArray());
                g.DrawEllipse(pen, 8.5f, 8.5f, 5, 5);
                break;
        }
        return bitmap;
    }


    /// <summary>
    /// Any failure along the way returns quietly or falls into the outer catch, so a failed check
    /// never interrupts the user.
    /// </summary>
    private async Task CheckForDesktopUpdateAsync()
    {
        if (_updateCheckInProgress) return;
        _updateCheckInProgress = true;
        try
        {
            var executingDir = Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty;
            using var registry = Registry.CurrentUser.OpenSubKey(@"Software\SolvoTor");
            var installedDir = registry?.GetValue("InstallDir") as string;
            // Runs only when the executable's folder matches the registered install folder,
            // compared without case and without a trailing separator. For example, "C:\Apps\X\"
            // and "c:\apps\x" match, while a copy run from another folder never updates itself.
            if (string.IsNullOrWhiteSpace(installedDir) ||
                !Path.GetFullPath(installedDir).TrimEnd(Path.DirectorySeparatorChar).Equals(
                    Path.GetFullPath(executingDir).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)) return;

            // The same client is reused by the InstallRequested handler for the download, so it
            // must stay alive until the dialog closes.
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // A Unix-seconds query value plus the no-cache header make each metadata fetch a
            // distinct, uncached request.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://portal.example/app/solvotor/latest.json?check=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var metadataStream = await response.Content.ReadAsStreamAsync();
            using var metadata = await JsonDocument.ParseAsync(metadataStream);
            var root = metadata.RootElement;
            if (!root.TryGetProperty("version", out var versionElement) ||
                !Version.TryParse(versionElement.GetString(), out var latestVersion)) return;

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            // Versions compare component by component, so 1.4.10 counts as newer than 1.4.9; an
            // equal or older version, or one already offered, stops here.
            if (latestVersion <= currentVersion || _lastPromptedUpdateVersion == latestVersion.ToString()) return;

            var installerUrl = root.TryGetProperty("url", out var urlElement) ? urlElement.GetString() : null;
            var expectedHash = root.TryGetProperty("sha256", out var hashElement) ? hashElement.GetString() : null;
            var notes = root.TryGetProperty("notes", out var notesElement) ? notesElement.GetString() : null;
            var summary = root.TryGetProperty("summary", out var summaryElement) ? summaryElement.GetString() : null;
            // The prompt appears only for an absolute https URL on the fixed host and installer
            // path, with a 64-character hash (a SHA-256 hex digest).
            if (!Uri.TryCreate(installerUrl, UriKind.Absolute, out var installerUri) ||
                installerUri.Scheme != Uri.UriSchemeHttps ||
                !installerUri.Host.Equals("portal.example", StringComparison.OrdinalIgnoreCase) ||
                !installerUri.AbsolutePath.Equals("/app/solvotor/SolvoTor-Setup.exe", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(expectedHash) || expectedHash.Length != 64) return;

            // Recorded before the dialog opens so ticks during or after it do not offer the same
            // version again.
            _lastPromptedUpdateVersion = latestVersion.ToString();
            using var prompt = new UpdatePromptDialog(
                currentVersion.ToString(3),
                latestVersion.ToString(3),
                notes,
                Icon,
                summary,
                expectedHash);
            string? installerPath = null;
            var installStarted = false;
            // Runs while the modal prompt is open. It streams the installer in 64 KiB chunks to a
            // temporary file named after the version, verifies the file, then starts it.
            prompt.InstallRequested += async (_, _) =>
            {
                prompt.BeginProgress();
                _status.Text = "Baixando atualizacao";
                installerPath = Path.Combine(Path.GetTempPath(), "SolvoTor-Setup-" + latestVersion + ".exe");
                try
                {
                    using var installerResponse = await client.GetAsync(installerUri, HttpCompletionOption.ResponseHeadersRead);
                    installerResponse.EnsureSuccessStatusCode();
                    var total = installerResponse.Content.Headers.ContentLength;
                    using (var source = await installerResponse.Content.ReadAsStreamAsync())
                    using (var destination = new FileStream(installerPath!, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[64 * 1024];
                        long received = 0;
                        int count;
                        while ((count = await source.ReadAsync(buffer)) > 0)
                        {
                            await destination.WriteAsync(buffer.AsMemory(0, count));
                            received += count;
                            // Progress is capped at 99 until the hash is checked. For example,
                            // 5,242,880 of 10,485,760 bytes gives 50. A missing or zero
                            // Content-Length makes progress indeterminate (null) and drops the MB
                            // figures.
                            var percentage = total is > 0 ? (int?)Math.Min(99, received * 100 / total.Value) : null;
                            prompt.SetProgress(
                                percentage,
                                total is > 0
                                    ? $"Baixando instalador ({received / 1048576.0:0.0} de {total.Value / 1048576.0:0.0} MB)…"
                                    : "Baixando instalador…",
                                UpdatePhase.Download);
                        }
                    }
                    prompt.SetProgress(null, "Verificando a integridade do instalador…", UpdatePhase.Verify);
                    using (var verificationStream = File.OpenRead(installerPath!))
                    {
                        // The hash is taken over the file reopened after the write stream is
                        // closed. Convert.ToHexString returns uppercase, so the comparison ignores
                        // case.
                        var actualHash = Convert.ToHexString(await SHA256.HashDataAsync(verificationStream));
                        if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("A verificacao de integridade falhou. A instalacao foi cancelada.");
                    }
                    prompt.SetProgress(100, "Instalador verificado. Preparando a reinicializacao…", UpdatePhase.Verify);
                    await Task.Delay(500);
                    prompt.SetProgress(null, "Instalando a atualizacao. O aplicativo sera reaberto em seguida…", UpdatePhase.Install);
                    // The "/S" argument is passed to the installer, which is started through the
                    // shell; installStarted marks that this point was reached.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath!, "/S") { UseShellExecute = true });
                    installStarted = true;
                    prompt.CloseForInstall();
                }
                catch (Exception exception)
                {
                    // On failure the status is reset and the offered version is cleared so a later
                    // tick can retry. Any partial installer is deleted, with delete errors
                    // ignored, and the message is shown in the dialog.
                    _status.Text = "Conectado ao SolvoTor";
                    _lastPromptedUpdateVersion = null;
                    if (installerPath is not null && File.Exists(installerPath))
                    {
                        try { File.Delete(installerPath); } catch { }
                    }
                    prompt.SetError(exception.Message);
                }
            };
            // ShowDialog blocks here while the handler above runs. The app exits only when the
            // result is Yes and the installer was started, so any other way of closing the dialog
            // leaves it running.
            var result = prompt.ShowDialog(this);
            if (result == DialogResult.Yes && installStarted) Application.Exit();
        }
        catch
        {
            // Network, HTTP status and JSON errors all end here; only the status text is restored.
            _status.Text = "Conectado ao SolvoTor";
        }
        finally
        {
            _updateCheckInProgress = false;
        }
    }

    /// <summary>
    /// Creates one environment with a per-user data folder and autoplay allowed without a user
    /// gesture, then initializes both browsers on it one after the other. Handlers are attached
    /// before any Source is set.
    /// </summary>
    private async Task InitializeBrowserAsync()
    {
        try
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoTor", "WebView2");
            Directory.CreateDirectory(userData);
            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
            };
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userData, options: options);
            _webEnvironment = environment;
            await _browser.EnsureCoreWebView2Async(environment);
            await _whatsAppBrowser.EnsureCoreWebView2Async(environment);
            using (var settings = Registry.CurrentUser.OpenSubKey(@"Software\SolvoTor")) {
                // A stored zoom is applied to the panel browser only when it exactly equals one of
                // ZoomLevels; any other value keeps the default.
                if (double.TryParse(settings?.GetValue("ZoomFactor") as string, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var storedZoom) && ZoomLevels.Contains(storedZoom))
                    _browser.ZoomFactor = storedZoom;
            }
            _browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
            _browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
            // Print requests are accepted only from the panel host, as JSON with type "gp.print"
            // and HTML between 1 and 1,500,000 characters. The job runs fire-and-forget, and
            // without a requestId no result is posted back.
            _browser.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) ||
                    !source.Host.Equals(PanelUri.Host, StringComparison.OrdinalIgnoreCase)) return;
                try
                {
                    // A message posted as a plain string parses to a JSON string, on which
                    // TryGetProperty throws; the catch below drops it.
                    using var message = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = message.RootElement;
                    if (!root.TryGetProperty("type", out var type) || type.GetString() != "gp.print") return;
                    var requestId = root.TryGetProperty("requestId", out var idElement) ? idElement.GetString() ?? "" : "";
                    var title = root.TryGetProperty("title", out var titleElement) ? titleElement.GetString() ?? "SolvoTor" : "SolvoTor";
                    var html = root.TryGetProperty("html", out var htmlElement) ? htmlElement.GetString() ?? "" : "";
                    if (html.Length == 0 || html.Length > 1_500_000)
                        throw new InvalidOperationException("O documento de impressão está vazio ou excede o limite permitido.");
                    _ = PrintHtmlAsync(html, title, requestId);
                }
                catch (Exception)
                {
                    // Ignore malformed or unauthorized print requests.
                }
            };
            _browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
            ConfigureWhatsAppBrowser();
            // Each panel navigation refreshes back and forward. The first success starts the timer
            // and triggers one immediate update check.
            _browser.CoreWebView2.NavigationCompleted += (_, e) => {
                UpdateNavigationButtons();
                var checkAfterLoad = false;
                if (e.IsSuccess && !_updateTimer.Enabled) {
                    _updateTimer.Start();
                    checkAfterLoad = true;
                }
                // The flags are cleared before ShowDialog so the dialog cannot repeat, and the
                // pending update check runs only after the user closes it.
                if (e.IsSuccess && !_completionShown && (_showUpdateComplete || _showSetupComplete))
                {
                    _completionShown = true;
                    var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
                    using var completion = new UpdateCompleteDialog(currentVersion.ToString(3), _showUpdateComplete, Icon);
                    _showUpdateComplete = false; _showSetupComplete = false;
                    completion.ShowDialog(this);
                }
                if (checkAfterLoad) _ = CheckForDesktopUpdateAsync();
                _status.Text = e.IsSuccess ? "Conectado ao SolvoTor" : "Falha na conexÃ£o";
            };
            // Pages never open new windows inside the app; the target goes to OpenExternal, which
            // only launches http and https links.
            _browser.CoreWebView2.NewWindowRequested += (_, e) => {
                e.Handled = true;
                OpenExternal(e.Uri);
            };
            // The deferral holds the download while BeginInvoke shows the save dialog after the
            // event returns. Completing it in finally ensures the download is never left waiting,
            // and dismissing the dialog cancels it.
            _browser.CoreWebView2.DownloadStarting += (_, e) => {
                var deferral = e.GetDeferral();
                e.Handled = true;
                BeginInvoke(new Action(() => {
                    try {
                        using var save = new SaveFileDialog { FileName = Path.GetFileName(e.ResultFilePath), Filter = "Todos os arquivos|*.*", Title = "Salvar arquivo do SolvoTor", AddExtension = true };
                        if (save.ShowDialog(this) == DialogResult.OK) { e.ResultFilePath = save.FileName; _status.Text = "Baixando arquivo"; }
                        else e.Cancel = true;
                    } finally { deferral.Complete(); }
                }));
            };
            // Sources are set last so the first navigations already pass through the filters and
            // completion handlers above.
            _browser.Source = PanelUri;
            _whatsAppBrowser.Source = WhatsAppUri;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing WebView2 runtime leads to the install prompt instead of a generic error.
            ShowRuntimeHelp();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, $"NÃ£o foi possÃ\u00ADvel abrir o painel. Confira sua conexÃ£o e tente novamente.\n\n{exception.Message}", "SolvoTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _status.Text = "Falha na conexÃ£o";
        }
    }

    /// <summary>
    /// Applies the panel's browser settings and restricts navigation to https on web.whatsapp.com
    /// or any whatsapp.com subdomain. Other targets are cancelled and handed to OpenExternal, and
    /// allowed new windows load in this same view. No web-message handler is attached, so this view
    /// cannot trigger printing.
    /// </summary>
    private void ConfigureWhatsAppBrowser()
    {
        var core = _whatsAppBrowser.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = true;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = true;
        core.NavigationStarting += (_, e) => {
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
                (uri.Host.Equals("web.whatsapp.com", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.EndsWith(".whatsapp.com", StringComparison.OrdinalIgnoreCase)))
                return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        };
        core.NavigationCompleted += (_, _) => UpdateNavigationButtons();
        core.NewWindowRequested += (_, e) => {
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
                (uri.Host.Equals("web.whatsapp.com", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.EndsWith(".whatsapp.com", StringComparison.OrdinalIgnoreCase)))
                _whatsAppBrowser.CoreWebView2.Navigate(uri.ToString());
            else OpenExternal(e.Uri);
        };
    }

    private void UpdateNavigationButtons()
    {
        var core = ActiveBrowser.CoreWebView2;
        // A null core, before initialization, disables both buttons.
        _back.Enabled = core?.CanGoBack == true;
        _forward.Enabled = core?.CanGoForward == true;
    }

    /// <summary>
    /// WaitAsync sits outside the try, so finally releases only a gate this call holds. The job
    /// queues behind any running print and checks the configured printer. It maps a non-success
    /// status to an exception, and every outcome reaches the page through SendPrintResult with the
    /// same requestId.
    /// </summary>
    private async Task PrintHtmlAsync(string html, string title, string requestId)
    {
        await _nativePrintGate.WaitAsync();
        try
        {
            var printer = new PrinterSettings { PrinterName = GetConfiguredPrinterName() };
            if (!printer.IsValid || string.IsNullOrWhiteSpace(printer.PrinterName))
                throw new InvalidOperationException("A impressora selecionada não está instalada ou disponível. Use o ícone da impressora na barra do app para escolher uma fila instalada no Windows.");
            var status = await PrintHtmlToQueueAsync(html, printer.PrinterName);
            if (status == CoreWebView2PrintStatus.PrinterUnavailable)
                throw new InvalidOperationException("A impressora padrão está desligada ou indisponível.");
            if (status != CoreWebView2PrintStatus.Succeeded)
                throw new InvalidOperationException("O Windows não conseguiu enviar o documento para a impressora.");
            SendPrintResult(requestId, true, "");
        }
        catch (Exception exception)
        {
            SendPrintResult(requestId, false, exception.Message);
        }
        finally
        {
            _nativePrintGate.Release();
        }
    }

    /// <summary>
    /// Renders the HTML in a throwaway WebView2 on the shared environment, then prints it silently
    /// to the named queue with backgrounds, no header or footer, and one copy. The view and its
    /// host form are disposed in finally whatever happens, with dispose errors ignored.
    /// </summary>
    private async Task<CoreWebView2PrintStatus> PrintHtmlToQueueAsync(string html, string printerName)
    {
        if (_webEnvironment is null || _browser.CoreWebView2 is null)
            throw new InvalidOperationException("O mecanismo de impressão ainda não está pronto. Aguarde o carregamento do painel e tente novamente.");

        Form? hiddenHost = null;
        WebView2? printView = null;
        try
        {
            // Borderless, absent from the taskbar, placed at −32000 and fully transparent, so the
            // host never shows on screen even while it is briefly visible.
            hiddenHost = new Form {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000),
                Size = new Size(850, 650),
                Opacity = 0
            };
            printView = new WebView2 { Dock = DockStyle.Fill };
            hiddenHost.Controls.Add(printView);
            hiddenHost.Show();
            hiddenHost.WindowState = FormWindowState.Minimized;
            await printView.EnsureCoreWebView2Async(_webEnvironment);

            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler detaches itself after the first completion.
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the WebView2 event.
            void OnNavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (printView?.CoreWebView2 is not null) printView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                loaded.TrySetResult(e.IsSuccess);
            }
            printView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            printView.NavigateToString(html);

            // Throws if 15 seconds pass before loading finishes, or if the navigation reports
            // failure.
            var completed = await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(15)));
            if (completed != loaded.Task || !await loaded.Task)
                throw new InvalidOperationException("Não foi possível preparar o documento para impressão.");
            var settings = printView.CoreWebView2.Environment.CreatePrintSettings();
            settings.PrinterName = printerName;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.Copies = 1;
            return await printView.CoreWebView2.PrintAsync(settings);
        }
        finally
        {
            try { printView?.Dispose(); } catch { }
            try { hiddenHost?.Dispose(); } catch { }
        }
    }

    private void SendPrintResult(string requestId, bool ok, string error)
    {
        // Replies only when the page supplied a non-blank requestId and the panel core exists. The
        // message is {type, requestId, ok, error}, with an empty error on success, and posting
        // failures are ignored.
        if (string.IsNullOrWhiteSpace(requestId) || _browser.CoreWebView2 is null) return;
        var json = JsonSerializer.Serialize(new { type = "gp.print.result", requestId, ok, error });
        try { _browser.CoreWebView2.PostWebMessageAsJson(json); } catch { }
    }

    /// <summary>
    /// Unparsable URIs are cancelled, and https on the panel host continues. Anything else,
    /// including http on the same host, is cancelled and passed to OpenExternal, so for example a
    /// mailto: link is simply blocked.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            e.Cancel = true;
            return;
        }
        if (uri.Scheme == Uri.UriSchemeHttps && uri.Host.Equals(PanelUri.Host, StringComparison.OrdinalIgnoreCase))
            return;
        e.Cancel = true;
        OpenExternal(uri.ToString());
    }

    private static void OpenExternal(string url)
    {
        // Only absolute http and https URLs are launched, through the shell's default handler;
        // everything else is silently dropped.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    private void ShowRuntimeHelp()
    {
        // Yes opens the runtime download page in the default browser; No leaves the window without
        // a browser.
        var result = MessageBox.Show(this, "Este computador precisa do Microsoft Edge WebView2 Runtime para abrir o SolvoTor.\n\nDeseja abrir a pÃ¡gina oficial da Microsoft para instalar esse componente?", "Componente necessÃ¡rio", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (result == DialogResult.Yes)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
    }
}

internal static class Program
{
    /// <summary>
    /// The installer starts the app with --updated after an update and with --installed after a
    /// fresh install. --preview-update MODE opens only the update dialogs.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Must run before any window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // IndexOf returns −1 when the flag is absent. The argument after it, if there is one, is
        // used as the preview mode; when the flag is the last argument, the mode is "prompt".
        var preview = Array.IndexOf(args, "--preview-update");
        if (preview >= 0)
            Application.Run(new UpdatePreviewRunner(preview + 1 < args.Length ? args[preview + 1] : "prompt"));
        else
            Application.Run(new MainForm(args.Contains("--updated"), args.Contains("--installed")));
    }
}
