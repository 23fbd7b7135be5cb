// Stand-in for the Edge WebView2 runtime (Microsoft.Web.WebView2.Core), which does not exist under Mono.
// It is no browser engine: it fetches pages over HTTP, keeps their text and links, runs no scripts and
// raises the events the app uses. The one page call it knows is a link to
// javascript:chrome.webview.postMessage(<JSON>), which raises WebMessageReceived.
using System.Drawing;
using System.Drawing.Printing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private static readonly HttpClient Client = new();
    private readonly WebView2Control _view;
    private readonly List<string> _history = new();
    private int _index = -1;
    private int _navigation;

    internal CoreWebView2(WebView2Control view, CoreWebView2Environment environment)
    {
        _view = view;
        Environment = environment;
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _history.Count - 1;
    internal string Address { get; private set; } = "about:blank";
    internal string Html { get; private set; } = "";
    internal List<string> Messages { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public void Navigate(string uri) => _ = LoadAsync(uri, null);
    public void GoBack() { if (CanGoBack) _ = LoadAsync(_history[_index - 1], _index - 1); }
    public void GoForward() { if (CanGoForward) _ = LoadAsync(_history[_index + 1], _index + 1); }
    public void Reload() { if (_index >= 0) _ = LoadAsync(_history[_index], _index); }

    internal async void NavigateToString(string html)
    {
        var navigation = ++_navigation;
        await Task.Yield();
        if (navigation != _navigation) return;
        Show("about:blank", html);
        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(true));
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        // The message is only stored here for Render to show. WebView2 delivers it to the page's
        // script, which this stub cannot run.
        Messages.Add(webMessageAsJson);
        _view.Render();
    }

    /// <summary>Prints the document's text, a page at a time, on the named queue.</summary>
    public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
    {
        // An empty PrinterName is never among the installed queues, so this stub answers
        // PrinterUnavailable, whereas WebView2 prints to the default printer.
        // ShouldPrintBackgrounds and ShouldPrintHeaderAndFooter are never read here.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printSettings.PrinterName))
            return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
        try
        {
            var text = PlainText(Html);
            using var font = new Font(FontFamily.GenericSansSerif, 10f);
            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = printSettings.PrinterName;
            document.PrinterSettings.Copies = (short)printSettings.Copies;
            document.PrintPage += (_, e) =>
            {
                e.Graphics.MeasureString(text, font, e.MarginBounds.Size, StringFormat.GenericTypographic, out var fitted, out int _);
                e.Graphics.DrawString(text.Substring(0, fitted), font, Brushes.Black, e.MarginBounds, StringFormat.GenericTypographic);
                text = text.Substring(fitted);
                e.HasMorePages = fitted > 0 && text.Length > 0;
            };
            document.Print();
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }
        catch (Exception)
        {
            return Task.FromResult(CoreWebView2PrintStatus.OtherError);
        }
    }

    /// <summary>Follows a link of the shown page the way a click in a browser would.</summary>
    internal void FollowLink(string href, bool newWindow)
    {
        if (href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
        {
            var call = Regex.Match(href, @"^javascript:\s*chrome\.webview\.postMessage\((.*)\)\s*;?\s*$", RegexOptions.Singleline);
            if (call.Success)
                Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(Address, call.Groups[1].Value));
            return;
        }
        if (!Uri.TryCreate(new Uri(Address), href, out var target)) return;
        if (!newWindow) { Navigate(target.ToString()); return; }
        // A popup that no handler takes is not opened: the stand-in has no second window.
        Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs(target.ToString()));
    }

    private async Task LoadAsync(string uri, int? historyIndex)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        Raise(NavigationStarting, starting);
        if (starting.Cancel) return;
        var navigation = ++_navigation;
        bool success;
        string html;
        try
        {
            using var response = await Client.GetAsync(uri);
            if (navigation != _navigation) return;
            if (response.Content.Headers.ContentDisposition?.DispositionType == "attachment")
            {
                await DownloadAsync(response);
                return;
            }
            html = await response.Content.ReadAsStringAsync();
            success = response.IsSuccessStatusCode;
        }
        catch (Exception error)
        {
            html = WebUtility.HtmlEncode(error.GetBaseException().Message);
            success = false;
        }
        if (navigation != _navigation) return;
        if (historyIndex is int index) _index = index;
        else
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(uri);
            _index++;
        }
        Show(uri, html);
        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(success));
    }

    private async Task DownloadAsync(HttpResponseMessage response)
    {
        var name = response.Content.Headers.ContentDisposition!.FileName?.Trim('"');
        if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileName(response.RequestMessage.RequestUri.LocalPath);
        var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
        var body = await response.Content.ReadAsByteArrayAsync();
        var args = new CoreWebView2DownloadStartingEventArgs(Path.Combine(folder, name));
        Raise(DownloadStarting, args);
        await args.Deferred;
        if (args.Cancel) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args.ResultFilePath))!);
        File.WriteAllBytes(args.ResultFilePath, body);
    }

    /// <summary>
    /// Raises an event that the page caused. The real control raises these from the browser, where an
    /// exception from the app's handler stays; here it stays too and is written to standard error.
    /// </summary>
    private void Raise<T>(EventHandler<T>? handler, T args)
    {
        try { handler?.Invoke(this, args); }
        catch (Exception error) { Console.Error.WriteLine($"WebView2: the {typeof(T).Name} handler failed: {error.GetBaseException().Message}"); }
    }

    private void Show(string address, string html)
    {
        Address = address;
        Html = html;
        Messages.Clear();
        _view.Render();
    }

    /// <summary>The page's text with tags, styles and scripts removed, a line per block.</summary>
    internal static string PlainText(string html)
    {
        var text = Regex.Replace(html, @"<(style|script|title)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/tr|/title)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        var lines = text.Split('\n').Select(line => Regex.Replace(line, @"\s+", " ").Trim()).Where(line => line.Length > 0);
        return string.Join("\n", lines);
    }

    /// <summary>The page's links: text, href and whether they open a new window.</summary>
    internal static IEnumerable<(string Text, string Href, bool NewWindow)> Links(string html) =>
        Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
            .Cast<Match>()
            .Select(link => (Attributes: link.Groups[1].Value, Text: PlainText(link.Groups[2].Value)))
            .Select(link => (
                Href: Regex.Match(link.Attributes, @"\bhref\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase),
                link.Text,
                NewWindow: Regex.IsMatch(link.Attributes, @"\btarget\s*=\s*[""']?_blank", RegexOptions.IgnoreCase)))
            .Where(link => link.Href.Success)
            .Select(link => (link.Text, WebUtility.HtmlDecode(link.Href.Groups[2].Value + link.Href.Groups[3].Value), link.NewWindow));
}

/// <summary>
/// Nothing in this stub reads these settings, unlike WebView2, where turning them off disables
/// DevTools, the browser's accelerator keys, the status bar and zoom control.
/// </summary>
public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
}

public class CoreWebView2Environment
{
    /// <summary>
    /// All three arguments are ignored and the call never fails. WebView2 instead uses the given
    /// folders and options and throws WebView2RuntimeNotFoundException when the runtime is missing.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        => Task.FromResult(new CoreWebView2Environment());

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public class CoreWebView2EnvironmentOptions
{
    public string? AdditionalBrowserArguments { get; set; }
}

public class CoreWebView2PrintSettings
{
    public string PrinterName { get; set; } = "";
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public int Copies { get; set; } = 1;
}

public enum CoreWebView2PrintStatus
{
    Succeeded,
    PrinterUnavailable,
    OtherError
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
    public bool IsSuccess { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
    {
        Source = source;
        WebMessageAsJson = webMessageAsJson;
    }
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    private CoreWebView2Deferral? _deferral;
    internal CoreWebView2DownloadStartingEventArgs(string resultFilePath) => ResultFilePath = resultFilePath;
    public string ResultFilePath { get; set; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
    internal Task Deferred => _deferral?.Completed ?? Task.CompletedTask;
    public CoreWebView2Deferral GetDeferral() => _deferral ??= new CoreWebView2Deferral();
}

public class CoreWebView2Deferral
{
    private readonly TaskCompletionSource<bool> _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal Task Completed => _completed.Task;
    public void Complete() => _completed.TrySetResult(true);
}

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException(string message) : base(message) { }
}
