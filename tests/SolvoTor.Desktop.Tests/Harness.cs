using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvoTor.Desktop.Tests;

/// <summary>
/// Runs the forms on one UI thread for the whole test run, as in the app, and lets the test
/// thread act on them. A hidden host form keeps the message loop alive and turns the app's
/// Application.Exit into a count. Run with the stand-ins from stubs/setup.sh up.
/// </summary>
internal sealed class Ui : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static readonly string Latest = Path.Combine(Repo, "stubs/portal/www/portal.example/app/solvotor/latest.json");
    public static readonly string Installed = Path.Combine(Path.GetTempPath(), "solvotor-tests-installer.txt");
    private static SynchronizationContext? Context;
    private static readonly Form Host = StartHost();
    public static int ExitCalls;

    static Ui()
    {
        Environment.SetEnvironmentVariable("SOLVOTOR_INSTALLER_RECORD", Installed);
    }

    private static Form StartHost()
    {
        Form host = null!;
        SynchronizationContext? context = null;
        using var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            host = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000), Opacity = 0 };
            host.FormClosing += (_, e) => { if (e.CloseReason == CloseReason.ApplicationExitCall) { ExitCalls++; e.Cancel = true; } };
            host.Shown += (_, _) => { context = SynchronizationContext.Current; shown.Set(); };
            Application.Run(host);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        shown.Wait();
        // Set here: the UI thread may not touch Ui's statics while this initializer runs.
        Context = context;
        return host;
    }

    public Ui(Func<Form> create)
    {
        using var shown = new ManualResetEventSlim();
        Do(() =>
        {
            Form = create();
            Form.Shown += (_, _) => shown.Set();
            Form.Show();
        });
        Assert.True(shown.Wait(30000), "the form was not shown");
    }

    public Form Form { get; private set; } = null!;
    public MainForm Main => (MainForm)Form;
    public WebView2 Panel => Field<WebView2>(Main, "_browser");
    public WebView2 WhatsApp => Field<WebView2>(Main, "_whatsAppBrowser");

    /// <summary>MainForm as Program.Main makes it, once the panel has loaded.</summary>
    public static Ui Start(bool updated = false, bool installed = false)
    {
        var ui = new Ui(() => new MainForm(updated, installed));
        if (!updated && !installed) ui.Until(() => ui.Status == "Conectado ao SolvoTor");
        return ui;
    }

    public string Status => Do(() => Field<ToolStripStatusLabel>(Main, "_status").Text);
    // Mono's Invoke runs the action in the caller's execution context, whose synchronization
    // context is none; the UI thread's own is put back so that the app's awaits return to it.
    public T Do<T>(Func<T> action) => (T)Host.Invoke(new Func<T>(() => { SynchronizationContext.SetSynchronizationContext(Context); return action(); }));
    public void Do(Action action) => Do(() => { action(); return true; });
    /// <summary>For actions that open a modal dialog and so would not return.</summary>
    public void Post(Action action) => Host.BeginInvoke(new Action(() => { SynchronizationContext.SetSynchronizationContext(Context); action(); }));

    public void Until(Func<bool> condition, int seconds = 30)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !Do(condition); Thread.Sleep(50))
            Assert.True(DateTime.Now < end, "timed out waiting");
    }

    public TForm Dialog<TForm>() where TForm : Form
    {
        Until(() => Application.OpenForms.OfType<TForm>().Any(f => f != Form && f != Host && f.Visible));
        return Do(() => Application.OpenForms.OfType<TForm>().Last(f => f != Form && f != Host && f.Visible));
    }

    public void Dispose()
    {
        Do(() =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != Host).Reverse().ToArray())
            {
                Call(form, "BlockClose", false);
                form.Close();
            }
        });
    }

    public static T Field<T>(object target, string name)
    {
        for (var type = target.GetType(); type is not null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) is { } field)
                return (T)field.GetValue(target);
        throw new MissingFieldException(name);
    }

    public static object? Call(object target, string name, params object?[] args)
    {
        for (var type = target.GetType(); type is not null; type = type.BaseType)
            if (type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length) is { } method)
                return method.Invoke(target, args);
        return null;
    }

    /// <summary>
    /// Raises a stand-in event on the app's handlers. Opened tells that one of them handed a URL
    /// to the desktop's opener: Mono's Process.Start cannot open a URL and throws Win32Exception.
    /// </summary>
    public static (T Args, bool Opened) Raise<T>(CoreWebView2 core, string name, params object[] values) where T : EventArgs
    {
        var args = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, values, null);
        var handlers = (EventHandler<T>)typeof(CoreWebView2).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(core);
        try { handlers(core, args); return (args, false); }
        catch (System.ComponentModel.Win32Exception) { return (args, true); }
    }

    public static bool Key(MainForm form, Keys keys) => (bool)Call(form, "ProcessCmdKey", new Message(), keys)!;

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    public static Control Find(Control root, string text) => All(root).First(c => c.Text == text);

    public static void Click(WebView2 view, string link) =>
        Call(All(view).OfType<LinkLabel>().First(l => l.Text == link), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));

    /// <summary>The messages the app posted to the page, as the stand-in shows them.</summary>
    public static string[] Posted(WebView2 view) =>
        All(view).Select(c => c.Text).Where(t => t.StartsWith("postMessage: ")).ToArray();

    public static void Setting(string name, string? value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\SolvoTor");
        if (value is null) key.DeleteValue(name, false); else key.SetValue(name, value);
    }

    public static string? Setting(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\SolvoTor");
        return key?.GetValue(name) as string;
    }

    /// <summary>The text of the first PDF that the cups-pdf queue writes after <paramref name="since"/>.</summary>
    public static string Printed(DateTime since)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(300))
        {
            var pdf = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles("*.pdf").FirstOrDefault(f => f.LastWriteTime >= since) : null;
            if (pdf is null) continue;
            Thread.Sleep(1000);
            using var text = Process.Start(new ProcessStartInfo("pdftotext", $"\"{pdf.FullName}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
            return text.StandardOutput.ReadToEnd();
        }
        return "";
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
